/*
 * Holds user-facing messages as a two-level lookup, from message key to language code to text, and
 * serves them in whichever language was last chosen. The Language property checks a requested code
 * against the supported list and stores it for the whole process. Both Get overloads read that
 * stored code at call time, so a language switch affects every later lookup but not text already
 * fetched. The plain Get tries the current language, then English, then returns the key itself.
 * The overload with arguments runs the same lookup and passes the result to string.Format to fill
 * numbered placeholders.
 */
using System.Collections.Generic;
using System.Linq;

namespace Quarario.Core.Localization;

/// <summary>
/// Every string the user sees. The core and the UI both read from here, so nothing is
/// hardcoded in one language and nothing is missed in another.
///
/// New feature? Add a key, give it all three languages, use it. A missing translation
/// falls back to English — it never shows the raw key.
/// </summary>
public static class Strings
{
    /// <summary>
    /// Language codes the Language setter accepts. The check is an exact, case-sensitive match, so
    /// values such as "TR" or "en-US" are not matched and fall back to English. To add a language,
    /// add its code here and its translations to the entries. Any entry that lacks the new code is
    /// covered by the English fallback in Get rather than failing.
    /// </summary>
    public static readonly string[] Supported = ["en", "tr", "et"];

    /// <summary>
    /// The outer key is the message key and the inner key is the language code. Both dictionaries
    /// use the default string comparer, so lookups are ordinal and case-sensitive. The
    /// index-initializer syntax assigns through the indexer, so a key written twice does not throw
    /// at startup; the later block silently replaces the earlier one. Templates are composite
    /// format strings. For example, Get("elevation.progress", 42, 17) in Turkish yields "Derin
    /// tarama: %42 · şimdiye kadar 17 aday", where the percent sign sits before {0}. A literal
    /// brace must be doubled as {{ or }}, or string.Format throws FormatException.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Table = new()
    {
        ["destination.same_volume"] = new()
        {
            ["en"] = "Recovered files cannot be written to the source drive: writing to the same volume risks overwriting files that have not been recovered yet. Please choose another drive or an external disk.",
            ["tr"] = "Kurtarılan dosyalar kaynak diske yazılamaz: aynı birime yazmak, henüz kurtarılmamış dosyaların üzerine yazma riski taşır. Lütfen başka bir disk ya da harici sürücü seçin.",
            ["et"] = "Taastatud faile ei saa kirjutada lähtekettale: samale kettale kirjutamine võib üle kirjutada faile, mida pole veel taastatud. Palun valige teine ketas või väline draiv.",
        },
        ["source.gone"] = new()
        {
            ["en"] = "The source data is no longer accessible: {0}",
            ["tr"] = "Kaynak veri artık erişilebilir değil: {0}",
            ["et"] = "Lähteandmed pole enam kättesaadavad: {0}",
        },
        ["source.unknown_location"] = new()
        {
            ["en"] = "This candidate's location on disk is unknown: {0}",
            ["tr"] = "Bu adayın disk üzerindeki yeri bilinmiyor: {0}",
            ["et"] = "Selle kandidaadi asukoht kettal on teadmata: {0}",
        },
        ["volume.needs_elevation"] = new()
        {
            ["en"] = "The volume could not be opened for raw reading ({0}:). Deep scan requires administrator rights.",
            ["tr"] = "Birim ham olarak açılamadı ({0}:). Derin tarama yönetici yetkisi ister.",
            ["et"] = "Ketast ei õnnestunud toorlugemiseks avada ({0}:). Süvaskaneerimine vajab administraatoriõigusi.",
        },
        ["volume.windows_only"] = new()
        {
            ["en"] = "Raw volume reading is supported on Windows only.",
            ["tr"] = "Ham birim okuma yalnızca Windows üzerinde desteklenir.",
            ["et"] = "Toorketta lugemine on toetatud ainult Windowsis.",
        },
        ["ntfs.not_ntfs"] = new()
        {
            ["en"] = "This drive is not NTFS, so deep scan cannot run on it.",
            ["tr"] = "Bu disk NTFS değil, bu yüzden derin tarama çalıştırılamıyor.",
            ["et"] = "See ketas ei ole NTFS, seega süvaskaneerimist ei saa käivitada.",
        },
        ["ntfs.mft_unreadable"] = new()
        {
            ["en"] = "The $MFT record could not be read — the volume may be damaged or encrypted.",
            ["tr"] = "$MFT kaydı okunamadı — birim bozuk ya da şifreli olabilir.",
            ["et"] = "$MFT kirjet ei õnnestunud lugeda — ketas võib olla kahjustatud või krüpteeritud.",
        },
        ["read.interrupted"] = new()
        {
            ["en"] = "Reading from the source volume was interrupted.",
            ["tr"] = "Kaynak birimden okuma yarıda kesildi.",
            ["et"] = "Lugemine lähtekettalt katkes.",
        },
        ["elevation.declined"] = new()
        {
            ["en"] = "Administrator permission was not granted. Raw disk access is impossible without it.",
            ["tr"] = "Yönetici izni verilmedi. Ham disk okuma bu izin olmadan mümkün değil.",
            ["et"] = "Administraatori luba jäi andmata. Ilma selleta ei ole toorketta lugemine võimalik.",
        },
        ["chat.needs_subscription"] = new()
        {
            ["en"] = "The AI assistant needs an active subscription. Scanning and recovery keep working.",
            ["tr"] = "Yapay zekâ asistanı için etkin bir abonelik gerekiyor. Tarama ve kurtarma çalışmaya devam ediyor.",
            ["et"] = "Tehisintellekti assistent vajab aktiivset tellimust. Skannimine ja taastamine töötavad edasi.",
        },
        ["chat.session_expired"] = new()
        {
            ["en"] = "Your session has expired. Please sign in again.",
            ["tr"] = "Oturumunuz düşmüş. Lütfen yeniden giriş yapın.",
            ["et"] = "Teie seanss on aegunud. Palun logige uuesti sisse.",
        },
        ["chat.unavailable"] = new()
        {
            ["en"] = "The assistant is not responding right now. Scanning and recovery are unaffected.",
            ["tr"] = "Asistan şu an yanıt vermiyor. Tarama ve kurtarma etkilenmedi.",
            ["et"] = "Assistent ei vasta praegu. See ei mõjuta skannimist ega taastamist.",
        },
        ["chat.empty_message"] = new()
        {
            ["en"] = "An empty message cannot be sent.",
            ["tr"] = "Boş mesaj gönderilemez.",
            ["et"] = "Tühja sõnumit ei saa saata.",
        },
        ["chat.no_proposal"] = new()
        {
            ["en"] = "There is no proposal to approve.",
            ["tr"] = "Onaylanacak bir öneri yok.",
            ["et"] = "Kinnitamiseks pole ettepanekut.",
        },
        ["recover.no_destination"] = new()
        {
            ["en"] = "Choose the folder for recovered files first.",
            ["tr"] = "Önce kurtarılanların yazılacağı klasörü seçin.",
            ["et"] = "Valige esmalt taastatud failide kaust.",
        },
        ["recover.not_found"] = new()
        {
            ["en"] = "The selected candidates were not found; run the scan again.",
            ["tr"] = "Seçilen adaylar bulunamadı; taramayı yenileyin.",
            ["et"] = "Valitud kandidaate ei leitud; käivitage skannimine uuesti.",
        },
        ["drive.invalid"] = new()
        {
            ["en"] = "Invalid drive letter.",
            ["tr"] = "Geçersiz disk harfi.",
            ["et"] = "Vigane kettatäht.",
        },
        ["cloud.no_upload_url"] = new()
        {
            ["en"] = "OneDrive did not return an upload address.",
            ["tr"] = "OneDrive bir yükleme adresi döndürmedi.",
            ["et"] = "OneDrive ei tagastanud üleslaadimisaadressi.",
        },
        ["cloud.rejected"] = new()
        {
            ["en"] = "OneDrive refused the request (HTTP {0}). {1}",
            ["tr"] = "OneDrive isteği reddetti (HTTP {0}). {1}",
            ["et"] = "OneDrive keeldus päringust (HTTP {0}). {1}",
        },
        ["cloud.out_of_space"] = new()
        {
            ["en"] = "There is not enough free space in your OneDrive.",
            ["tr"] = "OneDrive'ınızda yeterli boş alan yok.",
            ["et"] = "Teie OneDrive'is pole piisavalt vaba ruumi.",
        },
        ["cloud.size_mismatch"] = new()
        {
            ["en"] = "{0} did not upload completely ({1} bytes expected, {2} arrived).",
            ["tr"] = "{0} eksik yüklendi ({1} bayt bekleniyordu, {2} ulaştı).",
            ["et"] = "{0} ei laadinud täielikult üles (oodati {1} baiti, saabus {2}).",
        },
        ["cloud.hash_mismatch"] = new()
        {
            ["en"] = "The content of {0} did not match after upload; it was not marked as recovered.",
            ["tr"] = "{0} dosyasının içeriği yükleme sonrası eşleşmedi; kurtarıldı sayılmadı.",
            ["et"] = "Faili {0} sisu ei ühtinud pärast üleslaadimist; seda ei märgitud taastatuks.",
        },
        ["cloud.incomplete"] = new()
        {
            ["en"] = "The upload could not be completed.",
            ["tr"] = "Yükleme tamamlanamadı.",
            ["et"] = "Üleslaadimist ei õnnestunud lõpetada.",
        },
        ["cloud.not_connected"] = new()
        {
            ["en"] = "No OneDrive account is connected.",
            ["tr"] = "Bağlı bir OneDrive hesabı yok.",
            ["et"] = "Ühtegi OneDrive'i kontot pole ühendatud.",
        },
        ["cloud.not_enough_space"] = new()
        {
            ["en"] = "The selected files need {0} but only {1} is free in your OneDrive. Select fewer files or free up space.",
            ["tr"] = "Seçilen dosyalar {0} yer istiyor; OneDrive'ınızda yalnızca {1} boş. Daha az dosya seçin ya da yer açın.",
            ["et"] = "Valitud failid vajavad {0}, kuid teie OneDrive'is on vaba ainult {1}. Valige vähem faile või vabastage ruumi.",
        },
        ["cloud.folder"] = new()
        {
            ["en"] = "Quarario Recovery",
            ["tr"] = "Quarario Kurtarma",
            ["et"] = "Quarario taastamine",
        },
        ["subscription.required"] = new()
        {
            ["en"] = "Recovery needs an active subscription. Scanning stays free, and your trial gives full access.",
            ["tr"] = "Kurtarma için etkin bir abonelik gerekiyor. Tarama ücretsiz kalır; deneme süresi tam erişim verir.",
            ["et"] = "Taastamine vajab aktiivset tellimust. Skannimine jääb tasuta ja prooviperiood annab täieliku juurdepääsu.",
        },
        ["restore.only_recycle_bin"] = new()
        {
            ["en"] = "Only Recycle Bin items can be restored in place. Deep scan results need a folder on another drive.",
            ["tr"] = "Yalnızca Geri Dönüşüm Kutusundaki dosyalar yerine geri yüklenebilir. Derin tarama sonuçları başka bir diskte klasör ister.",
            ["et"] = "Kohapeal saab taastada ainult prügikasti faile. Süvaskaneerimise tulemused vajavad kausta teisel kettal.",
        },
        ["restore.unknown_original"] = new()
        {
            ["en"] = "The original location of {0} is unknown, so it cannot be restored in place.",
            ["tr"] = "{0} dosyasının özgün konumu bilinmiyor; yerine geri yüklenemez.",
            ["et"] = "Faili {0} algne asukoht on teadmata, seega ei saa seda kohapeal taastada.",
        },
        ["restore.different_volume"] = new()
        {
            ["en"] = "{0} came from a different drive, so restoring in place would copy it. Choose a folder instead.",
            ["tr"] = "{0} başka bir diskten geliyor; yerine geri yüklemek onu kopyalamak olurdu. Bunun yerine klasör seçin.",
            ["et"] = "{0} pärineb teiselt kettalt, seega kohapeal taastamine kopeeriks selle. Valige selle asemel kaust.",
        },
        ["restore.original_locations"] = new()
        {
            ["en"] = "their original locations",
            ["tr"] = "özgün konumları",
            ["et"] = "nende algsed asukohad",
        },
        ["destination.outside"] = new()
        {
            ["en"] = "The file would be written outside the chosen folder, so it was refused.",
            ["tr"] = "Dosya, seçilen klasörün dışına yazılacaktı; işlem reddedildi.",
            ["et"] = "Fail oleks kirjutatud valitud kaustast välja, seetõttu keelduti.",
        },
        ["destination.choose_title"] = new()
        {
            ["en"] = "Where should recovered files be written?",
            ["tr"] = "Kurtarılan dosyalar nereye yazılsın?",
            ["et"] = "Kuhu taastatud failid kirjutada?",
        },
        ["recover.unsupported"] = new()
        {
            ["en"] = "{0} is compressed or encrypted by Windows, so its content cannot be rebuilt from raw disk data.",
            ["tr"] = "{0} Windows tarafından sıkıştırılmış ya da şifrelenmiş; içeriği ham disk verisinden geri kurulamıyor.",
            ["et"] = "{0} on Windowsi poolt pakitud või krüpteeritud, seega ei saa selle sisu toorandmetest taastada.",
        },
        ["recover.unnamed"] = new()
        {
            ["en"] = "recovered-file",
            ["tr"] = "kurtarilan-dosya",
            ["et"] = "taastatud-fail",
        },
        ["ntfs.boot_unreadable"] = new()
        {
            ["en"] = "The boot sector could not be read.",
            ["tr"] = "Önyükleme sektörü okunamadı.",
            ["et"] = "Alglaadesektorit ei õnnestunud lugeda.",
        },
        ["ntfs.bad_geometry"] = new()
        {
            ["en"] = "Invalid volume geometry.",
            ["tr"] = "Geçersiz birim geometrisi.",
            ["et"] = "Vigane ketta geomeetria.",
        },
        ["ntfs.bad_record_size"] = new()
        {
            ["en"] = "Invalid MFT record size: {0}",
            ["tr"] = "Geçersiz MFT kayıt boyutu: {0}",
            ["et"] = "Vigane MFT kirje suurus: {0}",
        },
        ["job.rejected"] = new()
        {
            ["en"] = "The job file was refused.",
            ["tr"] = "İş dosyası kabul edilmedi.",
            ["et"] = "Töökirjeldust ei aktsepteeritud.",
        },
        ["job.unreadable"] = new()
        {
            ["en"] = "The job file could not be read: {0}",
            ["tr"] = "İş dosyası okunamadı: {0}",
            ["et"] = "Töökirjeldust ei õnnestunud lugeda: {0}",
        },
        ["job.empty"] = new()
        {
            ["en"] = "The job file is empty.",
            ["tr"] = "İş dosyası boş.",
            ["et"] = "Töökirjeldus on tühi.",
        },
        ["job.unknown_action"] = new()
        {
            ["en"] = "Unknown job: {0}",
            ["tr"] = "Bilinmeyen iş: {0}",
            ["et"] = "Tundmatu töö: {0}",
        },
        ["job.cancelled"] = new()
        {
            ["en"] = "The scan was cancelled.",
            ["tr"] = "Tarama iptal edildi.",
            ["et"] = "Skannimine katkestati.",
        },
        ["login.pending"] = new()
        {
            ["en"] = "Waiting for your approval.",
            ["tr"] = "Kullanıcı onayı bekleniyor.",
            ["et"] = "Ootan teie kinnitust.",
        },
        ["login.start_failed_http"] = new()
        {
            ["en"] = "Sign-in could not be started (HTTP {0}).",
            ["tr"] = "Giriş başlatılamadı (HTTP {0}).",
            ["et"] = "Sisselogimist ei saanud alustada (HTTP {0}).",
        },
        ["login.bad_response"] = new()
        {
            ["en"] = "The sign-in response could not be understood.",
            ["tr"] = "Giriş yanıtı anlaşılamadı.",
            ["et"] = "Sisselogimise vastust ei õnnestunud mõista.",
        },
        ["login.denied"] = new()
        {
            ["en"] = "Sign-in was denied.",
            ["tr"] = "Giriş reddedildi.",
            ["et"] = "Sisselogimisest keelduti.",
        },
        ["login.expired"] = new()
        {
            ["en"] = "The code has expired; please try again.",
            ["tr"] = "Kod süresi doldu; yeniden deneyin.",
            ["et"] = "Kood on aegunud; palun proovige uuesti.",
        },
        ["login.failed_with"] = new()
        {
            ["en"] = "Sign-in could not be completed ({0}).",
            ["tr"] = "Giriş tamamlanamadı ({0}).",
            ["et"] = "Sisselogimist ei õnnestunud lõpetada ({0}).",
        },
        ["login.unknown_error"] = new()
        {
            ["en"] = "unknown error",
            ["tr"] = "bilinmeyen hata",
            ["et"] = "tundmatu viga",
        },
        ["token.encrypt_failed"] = new()
        {
            ["en"] = "The session could not be encrypted; it will not be stored unprotected.",
            ["tr"] = "Oturum bilgisi şifrelenemedi; güvenli olmayan biçimde saklanmayacak.",
            ["et"] = "Seanssi ei õnnestunud krüpteerida; seda ei salvestata kaitsmata kujul.",
        },
        ["token.decrypt_failed"] = new()
        {
            ["en"] = "The session could not be decrypted. Nothing was deleted; the problem may be temporary.",
            ["tr"] = "Oturum bilgisi çözülemedi. Kayıt silinmedi; sorun geçici olabilir.",
            ["et"] = "Seanssi ei õnnestunud dekrüpteerida. Midagi ei kustutatud; probleem võib olla ajutine.",
        },
        ["relay.signed_out"] = new()
        {
            ["en"] = "You are signed out. Please sign in again.",
            ["tr"] = "Oturumunuz açık değil. Lütfen yeniden giriş yapın.",
            ["et"] = "Te ei ole sisse logitud. Palun logige uuesti sisse.",
        },
        ["relay.unreachable"] = new()
        {
            ["en"] = "The Quarario service could not be reached.",
            ["tr"] = "Quarario servisine ulaşılamadı.",
            ["et"] = "Quarario teenusega ei saadud ühendust.",
        },
        ["relay.no_answer"] = new()
        {
            ["en"] = "The Quarario service did not respond (HTTP {0}).",
            ["tr"] = "Quarario servisi yanıt vermedi (HTTP {0}).",
            ["et"] = "Quarario teenus ei vastanud (HTTP {0}).",
        },
        ["chat.thinking"] = new()
        {
            ["en"] = "Thinking…",
            ["tr"] = "Düşünüyor…",
            ["et"] = "Mõtlen…",
        },
        ["chat.searching"] = new()
        {
            ["en"] = "Searching the disk…",
            ["tr"] = "Diskte arıyor…",
            ["et"] = "Otsin kettalt…",
        },
        ["chat.gave_up"] = new()
        {
            ["en"] = "I stopped searching here without reaching a result. Could you describe the file a little more — part of its name, its date, or which folder it was in?",
            ["tr"] = "Aramayı burada durdurdum, sonuca ulaşamadım. Aradığınız dosyayı biraz daha tarif eder misiniz — adının bir kısmı, tarihi ya da hangi klasörde olduğu?",
            ["et"] = "Lõpetasin otsingu siin, tulemuseni ei jõudnud. Kas kirjeldaksite faili veidi täpsemalt — osa nimest, kuupäev või milline kaust?",
        },
        ["chat.tool_volumes"] = new()
        {
            ["en"] = "Listing drives…",
            ["tr"] = "Diskleri listeliyor…",
            ["et"] = "Loetlen kettaid…",
        },
        ["chat.tool_recycle"] = new()
        {
            ["en"] = "Scanning the Recycle Bin…",
            ["tr"] = "Geri Dönüşüm Kutusunu tarıyor…",
            ["et"] = "Skannin prügikasti…",
        },
        ["chat.tool_deep"] = new()
        {
            ["en"] = "Looking at the deep scan results…",
            ["tr"] = "Derin tarama sonuçlarına bakıyor…",
            ["et"] = "Vaatan süvaskaneerimise tulemusi…",
        },
        ["chat.tool_shadow"] = new()
        {
            ["en"] = "Reading the shadow-copy scan…",
            ["tr"] = "Gölge kopya taraması okunuyor…",
            ["et"] = "Loen varikoopiate skanni…",
        },
        ["chat.tool_filehistory"] = new()
        {
            ["en"] = "Reading File History results…",
            ["tr"] = "Dosya Geçmişi sonuçları okunuyor…",
            ["et"] = "Loen failiajaloo tulemusi…",
        },
        ["chat.tool_onedrive"] = new()
        {
            ["en"] = "Reading OneDrive recycle bin results…",
            ["tr"] = "OneDrive geri dönüşüm kutusu sonuçları okunuyor…",
            ["et"] = "Loen OneDrive'i prügikasti tulemusi…",
        },
        ["chat.tool_carve"] = new()
        {
            ["en"] = "Reading the signature scan…",
            ["tr"] = "Kalıntı taraması okunuyor…",
            ["et"] = "Loen signatuuriskanni…",
        },
        ["chat.tool_propose"] = new()
        {
            ["en"] = "Preparing a suggestion…",
            ["tr"] = "Öneri hazırlıyor…",
            ["et"] = "Valmistan ettepanekut…",
        },
        ["chat.tool_working"] = new()
        {
            ["en"] = "Working…",
            ["tr"] = "Çalışıyor…",
            ["et"] = "Töötan…",
        },
        ["path.lost_folder"] = new()
        {
            ["en"] = "[lost folder]",
            ["tr"] = "[kayıp klasör]",
            ["et"] = "[kadunud kaust]",
        },
        ["scan.recycle_running"] = new()
        {
            ["en"] = "Scanning the Recycle Bin…",
            ["tr"] = "Geri Dönüşüm Kutusu taranıyor…",
            ["et"] = "Skannin prügikasti…",
        },
        ["scan.shadow_running"] = new()
        {
            ["en"] = "Comparing shadow copies with the drive…",
            ["tr"] = "Gölge kopyalar diskle karşılaştırılıyor…",
            ["et"] = "Võrdlen varikoopiaid kettaga…",
        },
        ["shadow.none"] = new()
        {
            ["en"] = "Windows has no shadow copies of {0}. They exist only when System Protection or File History is on for that drive.",
            ["tr"] = "Windows'un {0} için gölge kopyası yok. Kopyalar yalnız o disk için Sistem Koruması ya da Dosya Geçmişi açıksa alınır.",
            ["et"] = "Windowsil pole ketta {0} varikoopiaid. Neid tehakse ainult siis, kui selle ketta jaoks on Süsteemikaitse või Failiajalugu sisse lülitatud.",
        },
        ["scan.carve_running"] = new()
        {
            ["en"] = "Reading free space for file signatures…",
            ["tr"] = "Boş alan dosya imzaları için okunuyor…",
            ["et"] = "Loen vaba ruumi failisignatuuride leidmiseks…",
        },
        ["recover.onedrive_use_restore"] = new()
        {
            ["en"] = "\"{0}\" is in your OneDrive recycle bin — it is restored in OneDrive, not copied to a folder.",
            ["tr"] = "\"{0}\" OneDrive geri dönüşüm kutusunda — bir klasöre kopyalanmaz, OneDrive'da yerine geri yüklenir.",
            ["et"] = "\"{0}\" on teie OneDrive'i prügikastis — seda ei kopeerita kausta, vaid taastatakse OneDrive'is.",
        },
        ["scan.onedrive_running"] = new()
        {
            ["en"] = "Reading your OneDrive recycle bin…",
            ["tr"] = "OneDrive geri dönüşüm kutunuz okunuyor…",
            ["et"] = "Loen teie OneDrive'i prügikasti…",
        },
        ["onedrive.not_connected"] = new()
        {
            ["en"] = "Connect your OneDrive in Settings first — the online recycle bin lives in your account.",
            ["tr"] = "Önce Ayarlar'dan OneDrive'ınızı bağlayın — çevrimiçi geri dönüşüm kutusu hesabınızda.",
            ["et"] = "Ühendage kõigepealt Seadetes oma OneDrive — veebiprügikast asub teie kontos.",
        },
        ["update.downloading"] = new()
        {
            ["en"] = "Downloading the update…",
            ["tr"] = "Güncelleme indiriliyor…",
            ["et"] = "Laadin värskendust alla…",
        },
        ["update.no_download"] = new()
        {
            ["en"] = "There is no installer to download or install.",
            ["tr"] = "İndirilecek ya da kurulacak bir kurulum dosyası yok.",
            ["et"] = "Allalaaditavat või paigaldatavat installifaili pole.",
        },
        ["update.no_checksum"] = new()
        {
            ["en"] = "The server did not publish a checksum for this update, so Quarario will not install it automatically. Download it from the website instead.",
            ["tr"] = "Sunucu bu güncelleme için özet yayınlamadı; Quarario doğrulayamadığı bir paketi kendiliğinden kurmaz. Web sitesinden indirin.",
            ["et"] = "Server ei avaldanud selle värskenduse kontrollsummat, seega Quarario ei paigalda seda automaatselt. Laadige see alla veebisaidilt.",
        },
        ["update.download_failed"] = new()
        {
            ["en"] = "The update could not be downloaded (HTTP {0}).",
            ["tr"] = "Güncelleme indirilemedi (HTTP {0}).",
            ["et"] = "Värskendust ei õnnestunud alla laadida (HTTP {0}).",
        },
        ["update.hash_mismatch"] = new()
        {
            ["en"] = "The downloaded installer does not match the published checksum, so it was deleted and will not be installed. Try again or download from the website.",
            ["tr"] = "İndirilen kurulum dosyası yayınlanan özetle tutmuyor; silindi ve kurulmayacak. Yeniden deneyin ya da web sitesinden indirin.",
            ["et"] = "Allalaaditud installifail ei vasta avaldatud kontrollsummale; see kustutati ja seda ei paigaldata. Proovige uuesti või laadige alla veebisaidilt.",
        },
        ["update.install_failed"] = new()
        {
            ["en"] = "The installer could not be started: {0}",
            ["tr"] = "Kurulum programı başlatılamadı: {0}",
            ["et"] = "Installiprogrammi ei õnnestunud käivitada: {0}",
        },
        ["update.untrusted_host"] = new()
        {
            ["en"] = "The update address is not on downloads.example; the download was refused.",
            ["tr"] = "Güncelleme adresi downloads.example üzerinde değil; indirme reddedildi.",
            ["et"] = "Värskenduse aadress ei ole downloads.example-is; allalaadimisest keelduti.",
        },
        ["scan.filehistory_running"] = new()
        {
            ["en"] = "Comparing File History backups with the drive…",
            ["tr"] = "Dosya Geçmişi yedekleri sürücüyle karşılaştırılıyor…",
            ["et"] = "Võrdlen failiajaloo varukoopiaid kettaga…",
        },
        ["filehistory.none"] = new()
        {
            ["en"] = "No File History backup for {0} is plugged in. Windows File History keeps versioned copies on a separate drive — connect that drive and try again.",
            ["tr"] = "{0} için takılı bir Dosya Geçmişi yedeği yok. Windows Dosya Geçmişi sürümlü kopyaları ayrı bir sürücüde tutar — o sürücüyü bağlayıp yeniden deneyin.",
            ["et"] = "Ketta {0} failiajaloo varukoopiat pole ühendatud. Windowsi failiajalugu hoiab versioonidega koopiaid eraldi kettal — ühendage see ketas ja proovige uuesti.",
        },
        ["elevation.prompt"] = new()
        {
            ["en"] = "Windows is asking for administrator permission — choose “Yes” in the window that opened.",
            ["tr"] = "Windows yönetici izni soruyor — açılan pencerede “Evet” deyin.",
            ["et"] = "Windows küsib administraatori luba — valige avanenud aknas „Jah“.",
        },
        ["elevation.started"] = new()
        {
            ["en"] = "The deep scan has started. You can leave this window open.",
            ["tr"] = "Derin tarama başladı. Bu pencereyi açık bırakabilirsiniz.",
            ["et"] = "Süvaskaneerimine algas. Võite selle akna lahti jätta.",
        },
        ["elevation.progress"] = new()
        {
            ["en"] = "Deep scan: {0}% · {1} candidates so far",
            ["tr"] = "Derin tarama: %{0} · şimdiye kadar {1} aday",
            ["et"] = "Süvaskaneerimine: {0}% · seni {1} kandidaati",
        },
        ["elevation.self_path"] = new()
        {
            ["en"] = "The application's own path could not be determined.",
            ["tr"] = "Uygulamanın kendi yolu bulunamadı.",
            ["et"] = "Rakenduse enda asukohta ei õnnestunud tuvastada.",
        },
        ["elevation.start_failed"] = new()
        {
            ["en"] = "The helper process could not be started.",
            ["tr"] = "Yardımcı süreç başlatılamadı.",
            ["et"] = "Abiprotsessi ei õnnestunud käivitada.",
        },
        ["elevation.unknown_error"] = new()
        {
            ["en"] = "Unknown error.",
            ["tr"] = "Bilinmeyen hata.",
            ["et"] = "Tundmatu viga.",
        },
        ["elevation.died"] = new()
        {
            ["en"] = "The helper process closed without writing a result (exit code {0}). Antivirus software may have stopped it.",
            ["tr"] = "Yardımcı süreç sonuç yazmadan kapandı (çıkış kodu {0}). Antivirüs yazılımı onu durdurmuş olabilir.",
            ["et"] = "Abiprotsess sulgus tulemust kirjutamata (väljumiskood {0}). Viirusetõrje võis selle peatada.",
        },

        ["app.webview_missing"] = new()
        {
            ["en"] = "Quarario could not start its interface. The Microsoft Edge WebView2 runtime is most likely missing; installing it from microsoft.com resolves this.\n\nDetail: {0}",
            ["tr"] = "Quarario arayüzünü başlatamadı. Büyük olasılıkla Microsoft Edge WebView2 çalışma zamanı eksik; microsoft.com adresinden kurmak sorunu çözer.\n\nAyrıntı: {0}",
            ["et"] = "Quarario ei suutnud liidest käivitada. Tõenäoliselt puudub Microsoft Edge WebView2 käituskeskkond; selle paigaldamine microsoft.com-ist lahendab probleemi.\n\nDetail: {0}",
        },
    };

    /// <summary>
    /// Backing field for Language. It starts as "en" and changes only through the Language setter,
    /// which limits it to a code in Supported. Because it is static, one choice applies to the
    /// whole process, and every caller of Get, in the core or the UI, sees the same language.
    /// </summary>
    private static string _language = "en";

    /// <summary>
    /// Current language. Unknown values fall back to English: a mistyped language must
    /// not produce an interface full of raw keys.
    /// </summary>
    public static string Language
    {
        // Returns the stored code, which is always one of Supported because both the initial value
        // and the setter guarantee it. A rejected assignment is therefore read back as "en", not
        // as the value that was assigned. For example, setting "fr" and then reading gives "en".
        get => _language;
        // Worked example: assigning "et" stores "et"; assigning "ET" or "fr" stores "en" because
        // the match is case-sensitive. Assigning null also stores "en", since the array lookup
        // compares null with each code, finds no match and does not throw. The fallback replaces
        // the value instead of keeping the previous language, so a bad assignment made while
        // Turkish is active switches lookups to English.
        set => _language = Supported.Contains(value) ? value : "en";
    }

    /// <summary>
    /// Resolves a key in three steps and never returns null: text in the current language, else
    /// English text, else the key string unchanged. Example with Language set to "et":
    /// Get("chat.empty_message") returns "Tühja sõnumit ei saa saata.", while Get("no.such.key")
    /// returns "no.such.key". A null key throws ArgumentNullException from the dictionary lookup,
    /// so callers must pass a non-null key. The params overload below formats whatever this
    /// returns, so an unknown key reaches string.Format as its own template. Passing fewer
    /// arguments than a template's highest placeholder needs, such as two for cloud.size_mismatch,
    /// throws FormatException.
    /// </summary>
    public static string Get(string key)
    {
        // Both lookups must succeed here. A known key whose entry lacks the current language falls
        // through to the English attempt instead of returning nothing. _language is read at call
        // time, so text fetched before a language switch stays in the old language until it is
        // fetched again.
        if (Table.TryGetValue(key, out var translations)
            && translations.TryGetValue(_language, out var text))
            return text;

        // Not translated into the current language: English, then the key itself.
        if (Table.TryGetValue(key, out var fallback) && fallback.TryGetValue("en", out var en))
            return en;

        // Reached only when the key is missing from Table, or present with neither the current
        // language nor English. Returning the key gives the caller a visible identifier instead of
        // an exception or an empty string. When arguments are supplied, string.Format then passes
        // such a key through unchanged unless the key itself contains braces.
        return key;
    }

    /// <summary>For messages with placeholders such as {0}.</summary>
    public static string Get(string key, params object[] arguments)
        => string.Format(Get(key), arguments);
}
