/*
 * Picks the interface language and translates German interface strings into it. The chosen code is
 * stored in a small text file under the user's application data folder. The Code property reads
 * that file again on every access, so each call to T, F or RightToLeftLanguage goes through
 * Resolved, rereads the setting and maps "system" to the current UI culture. All translations sit
 * in one table built once when the class is first used, keyed by the German text itself. German
 * needs no entries because T hands the key back unchanged, and a missing language or key falls
 * back to English and then to the German key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

/// <summary>
/// Holds no mutable state in fields. The language setting lives only in the file, and the
/// translation table is filled once and only read afterwards. Setting Code therefore affects the
/// next T, F or RightToLeftLanguage call without any refresh step.
/// </summary>
internal static class Tongue
{
    /// <summary>
    /// Id is the value Code stores and compares; Name is the label for that entry. Each language's
    /// Name is written in that language, so a user can find their own language whatever the
    /// interface is set to.
    /// </summary>
    public struct Choice { public string Id; public string Name; public Choice(string id, string name) { Id = id; Name = name; } }
    /// <summary>
    /// Besides naming the options, this array is the whitelist that the Code getter checks file
    /// contents against. An id added here but not to Supported is read back without complaint, yet
    /// Resolved then falls through to "de". The "system" entry's Name is the German key
    /// "Systemsprache", which also exists in the translation table, so it can be passed through T
    /// like any other interface text.
    /// </summary>
    public static readonly Choice[] Choices = new Choice[] {
        new Choice("system", "Systemsprache"), new Choice("de", "Deutsch"), new Choice("en", "English"), new Choice("zh-Hans", "中文"),
        new Choice("hi", "हिन्दी"), new Choice("es", "Español"), new Choice("fr", "Français"), new Choice("ar", "العربية"), new Choice("bn", "বাংলা"),
        new Choice("pt-BR", "Português"), new Choice("ru", "Русский"), new Choice("ur", "اردو"), new Choice("id", "Bahasa Indonesia"), new Choice("ja", "日本語")
    };
    /// <summary>
    /// Holds the 13 concrete codes that Resolved may return; "system" is deliberately absent
    /// because it is never a final answer. "de" is listed so that a German culture matches exactly
    /// in Match. Every other code here should appear in the inner maps of Build, or its lookups
    /// fall back to English.
    /// </summary>
    static readonly string[] Supported = new string[] { "de", "en", "zh-Hans", "hi", "es", "fr", "ar", "bn", "pt-BR", "ru", "ur", "id", "ja" };

    /// <summary>
    /// Rebuilds the path on every call and makes sure the folder exists before returning it. Any
    /// exception from resolving or creating the folder reaches the caller; both callers inside Code
    /// swallow it.
    /// </summary>
    static string PathFile()
    {
        // ApplicationData is the per-user application data folder, so each user account keeps its
        // own language choice.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tippdeck");
        // CreateDirectory does nothing when the folder already exists, so calling it on every
        // access is harmless. It also guarantees that WriteAllText in the setter does not fail for
        // a missing folder on first run.
        Directory.CreateDirectory(folder);
        // The file holds nothing but the bare code, for example "ja" or "system", with no further
        // structure.
        return Path.Combine(folder, "language.txt");
    }

    /// <summary>
    /// The raw stored choice: either "system" or one of the language ids from Choices. It is not
    /// yet resolved to a concrete language; Resolved does that step.
    /// </summary>
    public static string Code
    {
        get
        {
            // Trim removes spaces and line endings, so a hand-edited file containing "fr" plus a
            // newline still matches. The comparison with == is ordinal and case-sensitive: "FR" or
            // "zh-hans" is not accepted and falls through to "system". Because only ids in Choices
            // pass, the getter can only return one of those 14 values.
            try { string v = File.ReadAllText(PathFile()).Trim(); foreach (Choice c in Choices) { if (c.Id == v) return v; } }
            catch { }
            // Reached on first run when the file does not exist yet, when reading fails for any
            // reason (the empty catch swallows every exception, including those from PathFile),
            // and when the file holds an unknown value. In every one of these cases the program
            // follows the system language.
            return "system";
        }
        // Writes the value exactly as given, without checking it against Choices. An invalid value
        // does no harm, because the getter rejects it on the next read and reports "system". A
        // failed write is dropped without any signal to the caller, and the getter afterwards
        // returns whatever valid content the file still holds, or "system".
        set { try { File.WriteAllText(PathFile(), value); } catch { } }
    }

    /// <summary>
    /// Always returns a member of Supported: the exact-match path returns a listed code, Match only
    /// returns listed codes or "de", and the last line is "de" as well. Code is read first, so each
    /// call touches the file once.
    /// </summary>
    public static string Resolved()
    {
        // Read once into a local so both checks below see the same value even if the file changes
        // in between.
        string code = Code;
        // CurrentUICulture is the interface language of the thread, not the formatting culture, so
        // number and date settings do not influence the choice. Its Name has a form such as
        // "en-US" or "zh-Hans-CN", which Match reduces to a supported code.
        if (code == "system") return Match(CultureInfo.CurrentUICulture.Name);
        // Array.IndexOf compares the strings with their default equality, which is ordinal,
        // matching how the Code getter compared them against Choices.
        if (Array.IndexOf(Supported, code) >= 0) return code;
        // Reached only when Choices contains an id that is missing from Supported, because the
        // getter has already limited the value to ids in Choices.
        return "de";
    }

    /// <summary>
    /// Maps a culture or language tag to a supported code in four steps: exact match, language
    /// part, special cases for Portuguese and Chinese, and "de" as the default. For example,
    /// "es-MX" has no exact match, its language part "es" is listed, so the result is "es".
    /// </summary>
    static string Match(string raw)
    {
        // A null name is treated as German. Underscores become dashes so that a tag written as
        // "pt_BR" is handled like "pt-BR".
        string tag = (raw ?? "de").Replace('_', '-');
        // The exact match comes first so that tags with a region or script that are themselves
        // supported, "pt-BR" and "zh-Hans", pass through unchanged, as do plain names such as
        // "ja".
        foreach (string s in Supported) if (s == tag) return s;
        // Only the first dash counts: "zh-Hans-CN" splits at index 2, and a tag without a dash
        // keeps its whole text as the language part.
        int dash = tag.IndexOf('-');
        // Examples: "en-US" gives "en", "zh-Hant-TW" gives "zh". The invariant culture's empty
        // name gives an empty language part, which matches nothing below and ends in "de".
        string lang = dash < 0 ? tag : tag.Substring(0, dash);
        // Portugal, Brazil and every other Portuguese region all map to "pt-BR", the only
        // Portuguese table.
        if (lang == "pt") return "pt-BR";
        // Every Chinese tag, including traditional-script ones such as "zh-Hant" or "zh-TW", maps
        // to "zh-Hans", the only Chinese table.
        if (lang == "zh") return "zh-Hans";
        // Only region-free codes can match here, because the language part never contains a dash.
        // For example "fr-CA" becomes "fr" and "ru-RU" becomes "ru".
        foreach (string s in Supported) if (s == lang) return s;
        // Languages without a table, such as "nl-NL", end here and get German, the same language T
        // returns when it has no translation at all.
        return "de";
    }

    /// <summary>
    /// Builds the whole translation table. The outer key is the German text exactly as callers pass
    /// it to T; the inner map goes from a language code in Supported to that language's text.
    /// German itself never appears as an inner entry, because the key is the German text. Called
    /// once, through the initializer of Text.
    /// </summary>
    static Dictionary<string, Dictionary<string, string>> Build()
    {
        // The outer dictionary uses the default string comparer, which is ordinal and
        // case-sensitive. A key only matches when the caller's string is identical character for
        // character, including umlauts, punctuation and the final period.
        var d = new Dictionary<string, Dictionary<string, string>>();
        // Inner maps are filled with collection initializers, which call Add. A language code
        // written twice in one map throws an ArgumentException while the type is being
        // initialized, and every later use of Tongue then fails with a
        // TypeInitializationException. An inner code is only found if it is spelled exactly as in
        // Supported, for example "zh-Hans" and not "zh".
        var lang = new Dictionary<string, string> { {"en","Language"},{"zh-Hans","语言"},{"hi","भाषा"},{"es","Idioma"},{"fr","Langue"},{"ar","اللغة"},{"bn","ভাষা"},{"pt-BR","Idioma"},{"ru","Язык"},{"ur","زبان"},{"id","Bahasa"},{"ja","言語"} };
        // The outer entries use the indexer instead of Add. A second assignment to the same German
        // key therefore silently replaces the earlier map instead of throwing.
        d["Sprache"] = lang;
        var sys = new Dictionary<string, string> { {"en","System language"},{"zh-Hans","系统语言"},{"hi","सिस्टम भाषा"},{"es","Idioma del sistema"},{"fr","Langue du système"},{"ar","لغة النظام"},{"bn","সিস্টেমের ভাষা"},{"pt-BR","Idioma do sistema"},{"ru","Язык системы"},{"ur","سسٹم کی زبان"},{"id","Bahasa sistem"},{"ja","システムの言語"} };
        // This key is the Name of the "system" entry in Choices, so that label can be translated
        // with T.
        d["Systemsprache"] = sys;
        var co = new Dictionary<string, string> { {"en","Connected"},{"zh-Hans","已连接"},{"hi","जुड़ा है"},{"es","Conectado"},{"fr","Connecté"},{"ar","متصل"},{"bn","সংযুক্ত"},{"pt-BR","Conectado"},{"ru","Подключено"},{"ur","جڑا ہوا"},{"id","Terhubung"},{"ja","接続中"} };
        d["Verbunden"] = co;
        // "%@" is the placeholder that F replaces with its argument. Each translation places it
        // where its grammar needs it, for example at the start in Hindi and Bengali. A translation
        // without "%@" would drop the argument altogether.
        var cod = new Dictionary<string, string> {
            {"en","Connected to %@"},{"zh-Hans","已连接 %@"},{"hi","%@ से जुड़ा है"},{"es","Conectado a %@"},{"fr","Connecté à %@"},{"ar","متصل بـ %@"},{"bn","%@ এর সাথে সংযুক্ত"},
            {"pt-BR","Conectado a %@"},{"ru","Подключено к %@"},{"ur","%@ سے جڑا"},{"id","Terhubung ke %@"},{"ja","%@ に接続"}
        };
        d["Verbunden mit %@"] = cod;

        var ready = new Dictionary<string, string> {
            {"en","Ready in the background"},{"zh-Hans","已在后台就绪"},{"hi","पृष्ठभूमि में तैयार"},{"es","Listo en segundo plano"},{"fr","Prêt en arrière-plan"},{"ar","جاهز في الخلفية"},
            {"bn","পটভূমিতে প্রস্তুত"},{"pt-BR","Pronto em segundo plano"},{"ru","Готов в фоне"},{"ur","پس منظر میں تیار"},{"id","Siap di latar belakang"},{"ja","バックグラウンドで準備完了"}
        };
        d["Bereit im Hintergrund"] = ready;
        var readyBt = new Dictionary<string, string> {
            {"en","Ready over Bluetooth"},{"zh-Hans","已通过蓝牙就绪"},{"hi","ब्लूटूथ पर तैयार"},{"es","Listo por Bluetooth"},{"fr","Prêt en Bluetooth"},{"ar","جاهز عبر البلوتوث"},
            {"bn","ব্লুটুথে প্রস্তুত"},{"pt-BR","Pronto via Bluetooth"},{"ru","Готов по Bluetooth"},{"ur","بلوٹوتھ پر تیار"},{"id","Siap lewat Bluetooth"},{"ja","Bluetoothで準備完了"}
        };
        d["Bereit über Bluetooth"] = readyBt;
        var startBt = new Dictionary<string, string> {
            {"en","Starting Bluetooth"},{"zh-Hans","正在启动蓝牙"},{"hi","ब्लूटूथ शुरू हो रहा है"},{"es","Iniciando Bluetooth"},{"fr","Démarrage du Bluetooth"},{"ar","جارٍ تشغيل البلوتوث"},
            {"bn","ব্লুটুথ চালু হচ্ছে"},{"pt-BR","Iniciando o Bluetooth"},{"ru","Запуск Bluetooth"},{"ur","بلوٹوتھ شروع ہو رہا ہے"},{"id","Memulai Bluetooth"},{"ja","Bluetoothを起動しています"}
        };
        d["Bluetooth wird gestartet"] = startBt;
        // Another placeholder entry. Some languages use a shorter word than the German key here,
        // and the placeholder is still carried in every translation.
        var code = new Dictionary<string, string> {
            {"en","Pairing code %@"},{"zh-Hans","配对码 %@"},{"hi","जोड़ कोड %@"},{"es","Código %@"},{"fr","Code %@"},{"ar","رمز الاقتران %@"},
            {"bn","জোড়ার কোড %@"},{"pt-BR","Código %@"},{"ru","Код %@"},{"ur","جوڑ کا کوڈ %@"},{"id","Kode %@"},{"ja","ペアリングコード %@"}
        };
        d["Koppelcode %@"] = code;
        var renew = new Dictionary<string, string> {
            {"en","New code"},{"zh-Hans","更换代码"},{"hi","नया कोड"},{"es","Código nuevo"},{"fr","Nouveau code"},{"ar","رمز جديد"},
            {"bn","নতুন কোড"},{"pt-BR","Novo código"},{"ru","Новый код"},{"ur","نیا کوڈ"},{"id","Kode baru"},{"ja","コードを更新"}
        };
        d["Code erneuern"] = renew;
        // The English wording differs from a literal rendering of the German key. Only the key has
        // to match callers; the translations can be phrased freely.
        var unpair = new Dictionary<string, string> {
            {"en","Forget phones"},{"zh-Hans","忘记手机"},{"hi","फ़ोन भूलें"},{"es","Olvidar teléfonos"},{"fr","Oublier les téléphones"},{"ar","نسيان الهواتف"},
            {"bn","ফোন ভুলে যান"},{"pt-BR","Esquecer telefones"},{"ru","Забыть телефоны"},{"ur","فون بھول جائیں"},{"id","Lupakan ponsel"},{"ja","スマホを忘れる"}
        };
        d["Kopplungen lösen"] = unpair;
        var widgets = new Dictionary<string, string> {
            {"en","Widgets"},{"zh-Hans","小组件"},{"hi","विजेट"},{"es","Widgets"},{"fr","Widgets"},{"ar","عناصر"},
            {"bn","উইজেট"},{"pt-BR","Widgets"},{"ru","Виджеты"},{"ur","ویجٹس"},{"id","Widget"},{"ja","ウィジェット"}
        };
        d["Widgets"] = widgets;
        var widgetsHint = new Dictionary<string, string> {
            {"en","Ticked widgets show up on the phone."},{"zh-Hans","勾选的小组件会显示在手机上。"},{"hi","चुने हुए विजेट फ़ोन पर दिखते हैं।"},{"es","Los widgets marcados aparecen en el teléfono."},
            {"fr","Les widgets cochés apparaissent sur le téléphone."},{"ar","العناصر المحددة تظهر على الهاتف."},{"bn","টিক দেওয়া উইজেট ফোনে দেখা যায়।"},{"pt-BR","Os widgets marcados aparecem no telefone."},
            {"ru","Отмеченные виджеты появляются на телефоне."},{"ur","منتخب ویجٹس فون پر دکھتے ہیں۔"},{"id","Widget yang dicentang muncul di ponsel."},{"ja","選んだウィジェットがスマホに出ます。"}
        };
        // Long sentences are keys too. Changing a single word or the final period, either here or
        // at the caller, breaks the match and the German text is shown in every language.
        d["Angehakte Widgets erscheinen auf dem Handy."] = widgetsHint;
        // The translations are shorter than the German paragraph; what matters for lookup is only
        // that the key on the assignment below stays identical to the caller's string.
        var widgetsTip = new Dictionary<string, string> {
            {"en","A tick places the widget on the grid. Drag moves it, the corner dot changes the size. The phone page scrolls down."},
            {"zh-Hans","勾选后放到格子上。拖动改变位置，角落的点改变大小。手机上的页面可以向下滚动。"},
            {"hi","सही का निशान विजेट को जाल पर रखता है। खींचने से जगह बदलती है, कोने का बिंदु आकार बदलता है।"},
            {"es","La marca coloca el widget en la cuadrícula. Arrastrar lo mueve y el punto de la esquina cambia el tamaño."},
            {"fr","Une coche place le widget sur la grille. Le glisser le déplace, le point du coin change la taille."},
            {"ar","العلامة تضع العنصر على الشبكة. السحب يغيّر المكان والنقطة في الزاوية تغيّر الحجم."},
            {"bn","টিক দিলে উইজেটটি গ্রিডে বসে। টেনে স্থান বদলায়, কোণের বিন্দু আকার বদলায়।"},
            {"pt-BR","A marca coloca o widget na grade. Arrastar muda o lugar e o ponto do canto muda o tamanho."},
            {"ru","Галочка ставит виджет на сетку. Перетаскивание меняет место, точка в углу меняет размер."},
            {"ur","نشان ویجٹ کو خانوں پر رکھتا ہے۔ کھینچنے سے جگہ بدلتی ہے، کونے کا نقطہ سائز بدلتا ہے۔"},
            {"id","Centang menaruh widget di kisi. Menyeret mengubah tempat, titik di sudut mengubah ukuran."},
            {"ja","チェックで格子に置きます。ドラッグで位置、角の点で大きさを変えます。"}
        };
        // This key is a full German paragraph. Any change in its wording must be made in the same
        // way wherever it is passed to T.
        d["Ein Haken setzt das Widget auf das Raster. Ziehen verschiebt es, der Punkt in der Ecke ändert Breite und Höhe. Auf dem Handy lässt sich die Seite nach unten schieben."] = widgetsTip;
        var search = new Dictionary<string, string> {
            {"en","Search"},{"zh-Hans","搜索"},{"hi","खोजें"},{"es","Buscar"},{"fr","Chercher"},{"ar","بحث"},
            {"bn","খুঁজুন"},{"pt-BR","Buscar"},{"ru","Поиск"},{"ur","تلاش"},{"id","Cari"},{"ja","検索"}
        };
        d["Suchen"] = search;
        var assign = new Dictionary<string, string> {
            {"en","Assign programs"},{"zh-Hans","分配程序"},{"hi","प्रोग्राम चुनें"},{"es","Asignar programas"},{"fr","Associer les programmes"},{"ar","تعيين البرامج"},
            {"bn","প্রোগ্রাম বেছে নিন"},{"pt-BR","Atribuir programas"},{"ru","Назначить программы"},{"ur","پروگرام منتخب کریں"},{"id","Tetapkan program"},{"ja","プログラムを割り当て"}
        };
        d["Programme zuordnen"] = assign;
        var shots = new Dictionary<string, string> {
            {"en","Shortkey pages"},{"zh-Hans","Shortkey 页面"},{"hi","Shortkey पृष्ठ"},{"es","Páginas de shortkeys"},{"fr","Pages de shortkeys"},{"ar","صفحات الاختصارات"},
            {"bn","শর্টকি পৃষ্ঠা"},{"pt-BR","Páginas de shortkeys"},{"ru","Страницы шорткеев"},{"ur","شارٹ کی صفحات"},{"id","Halaman shortkey"},{"ja","ショートキーのページ"}
        };
        d["Shortkey-Seiten"] = shots;
        // Entries with only "en" still serve every language: T finds no entry for, say, "fr" and
        // falls back to the English text, not to the German key.
        var newPage = new Dictionary<string, string> { {"en","Create page"} };
        d["Seite anlegen"] = newPage;
        var pageName = new Dictionary<string, string> { {"en","Page name"} };
        d["Name der Seite"] = pageName;
        var buttonName = new Dictionary<string, string> { {"en","Button name"} };
        d["Name des Buttons"] = buttonName;
        var onPage = new Dictionary<string, string> { {"en","Put on the page"} };
        d["Auf die Seite"] = onPage;
        var deleteShot = new Dictionary<string, string> {
            {"en","Delete shortkey"},{"zh-Hans","删除 Shortkey"},{"hi","Shortkey हटाएँ"},{"es","Borrar shortkey"},{"fr","Supprimer le shortkey"},{"ar","حذف الاختصار"},
            {"bn","শর্টকি মুছুন"},{"pt-BR","Apagar shortkey"},{"ru","Удалить шорткей"},{"ur","شارٹ کی حذف کریں"},{"id","Hapus shortkey"},{"ja","ショートキーを削除"}
        };
        d["Shortkey löschen"] = deleteShot;
        var deletePage = new Dictionary<string, string> { {"en","Delete page"} };
        d["Seite löschen"] = deletePage;
        // Key and English text are the same word. The entry still matters, because a language
        // without its own entry gets this value through the English fallback.
        var symbol = new Dictionary<string, string> { {"en","Symbol"} };
        d["Symbol"] = symbol;
        var appIcon = new Dictionary<string, string> { {"en","App icon"} };
        d["Programmbild"] = appIcon;
        var pressHere = new Dictionary<string, string> { {"en","Click here and press the keys."} };
        d["Hier klicken und die Tasten drücken."] = pressHere;
        var pressNow = new Dictionary<string, string> { {"en","Press the keys now."} };
        d["Jetzt die Tasten drücken."] = pressNow;
        // Its key, assigned below, is a two-sentence German text. The translations keep the same
        // meaning but not the same wording.
        var appIconTip = new Dictionary<string, string> {
            {"en","App icon for the next shortkey. A selected row keeps its symbol."},
            {"zh-Hans","下一个 Shortkey 使用程序图标。列表中选中的一行保留自己的符号。"},
            {"hi","अगले Shortkey के लिए प्रोग्राम चिह्न। चुनी हुई पंक्ति अपना चिह्न रखती है।"},
            {"es","Icono del programa para el siguiente shortkey. La fila elegida conserva su símbolo."},
            {"fr","Icône du programme pour le prochain shortkey. Une ligne choisie garde son symbole."},
            {"ar","أيقونة البرنامج للاختصار التالي. الصف المختار يحتفظ برمزه."},
            {"bn","পরের শর্টকির জন্য প্রোগ্রাম আইকন। নির্বাচিত সারি নিজের চিহ্ন রাখে।"},
            {"pt-BR","Ícone do programa para o próximo shortkey. A linha escolhida mantém o símbolo."},
            {"ru","Значок программы для следующего шорткея. Выбранная строка сохраняет свой символ."},
            {"ur","اگلی شارٹ کی کے لیے پروگرام کا نشان۔ منتخب سطر اپنا نشان رکھتی ہے۔"},
            {"id","Ikon program untuk shortkey berikutnya. Baris yang dipilih mempertahankan simbolnya."},
            {"ja","次のショートキーにはプログラムのアイコン。選んだ行は自分の記号を保ちます。"}
        };
        d["Programmbild für den nächsten Shortkey. Eine Auswahl in der Liste behält das Symbol."] = appIconTip;
        var symbols = new Dictionary<string, string> { {"en","Symbols"} };
        d["Symbole"] = symbols;
        var useSymbol = new Dictionary<string, string> { {"en","Use this symbol"} };
        d["Übernehmen"] = useSymbol;
        var openPerm = new Dictionary<string, string> {
            {"en","Open permission"},{"zh-Hans","打开权限"},{"hi","अनुमति खोलें"},{"es","Abrir permiso"},{"fr","Ouvrir l’autorisation"},{"ar","فتح الإذن"},
            {"bn","অনুমতি খুলুন"},{"pt-BR","Abrir permissão"},{"ru","Открыть разрешение"},{"ur","اجازت کھولیں"},{"id","Buka izin"},{"ja","許可を開く"}
        };
        d["Freigabe öffnen"] = openPerm;
        var quit = new Dictionary<string, string> {
            {"en","Quit"},{"zh-Hans","退出"},{"hi","बंद करें"},{"es","Salir"},{"fr","Quitter"},{"ar","إنهاء"},
            {"bn","বন্ধ"},{"pt-BR","Sair"},{"ru","Выйти"},{"ur","بند کریں"},{"id","Keluar"},{"ja","終了"}
        };
        d["Beenden"] = quit;
        var blocked = new Dictionary<string, string> {
            {"en","Discovery blocked. Check the firewall."},{"zh-Hans","搜索被阻止。请检查防火墙。"},{"hi","खोज रुकी है। फ़ायरवॉल देखें।"},{"es","Búsqueda bloqueada. Revisa el firewall."},
            {"fr","Recherche bloquée. Vérifie le pare-feu."},{"ar","البحث محظور. تحقق من جدار الحماية."},{"bn","অনুসন্ধান আটকেছে। ফায়ারওয়াল দেখুন।"},{"pt-BR","Busca bloqueada. Verifique o firewall."},
            {"ru","Поиск заблокирован. Проверьте брандмауэр."},{"ur","تلاش رکی ہوئی ہے۔ فائر وال دیکھیں۔"},{"id","Pencarian terblokir. Periksa firewall."},{"ja","検索が止まりました。ファイアウォールを確認してください。"}
        };
        d["Suche blockiert. Firewall prüfen."] = blocked;
        // Placeholder entry inside a longer message. F substitutes every "%@" after translation,
        // so the placeholder can sit mid-sentence in each language.
        var running = new Dictionary<string, string> {
            {"en","Ready. Pairing code %@. The icon sits by the clock."},{"zh-Hans","已就绪。配对码 %@。图标在时钟旁边。"},{"hi","तैयार। जोड़ कोड %@। चिह्न घड़ी के पास है।"},{"es","Listo. Código %@. El icono está junto al reloj."},
            {"fr","Prêt. Code %@. L’icône est près de l’horloge."},{"ar","جاهز. الرمز %@. الأيقونة بجانب الساعة."},{"bn","প্রস্তুত। কোড %@। আইকন ঘড়ির পাশে।"},{"pt-BR","Pronto. Código %@. O ícone fica junto ao relógio."},
            {"ru","Готово. Код %@. Значок рядом с часами."},{"ur","تیار۔ کوڈ %@۔ نشان گھڑی کے پاس ہے۔"},{"id","Siap. Kode %@. Ikon ada di samping jam."},{"ja","準備完了。コード %@。アイコンは時計のそばです。"}
        };
        d["Bereit. Koppelcode %@. Das Symbol sitzt neben der Uhr."] = running;
        var noBt = new Dictionary<string, string> {
            {"en","Bluetooth could not be opened."},{"zh-Hans","无法打开蓝牙。"},{"hi","ब्लूटूथ नहीं खुल सका।"},{"es","No se pudo abrir Bluetooth."},{"fr","Bluetooth n’a pas pu s’ouvrir."},{"ar","تعذر فتح البلوتوث."},
            {"bn","ব্লুটুথ খোলা যায়নি।"},{"pt-BR","Não foi possível abrir o Bluetooth."},{"ru","Не удалось открыть Bluetooth."},{"ur","بلوٹوتھ نہیں کھل سکا۔"},{"id","Bluetooth tidak bisa dibuka."},{"ja","Bluetoothを開けませんでした。"}
        };
        d["Bluetooth lässt sich nicht öffnen."] = noBt;
        var radio = new Dictionary<string, string> {
            {"en","Visible as %@"},{"zh-Hans","显示为 %@"},{"hi","%@ के रूप में दिखता है"},{"es","Visible como %@"},{"fr","Visible comme %@"},{"ar","ظاهر كـ %@"},
            {"bn","%@ হিসেবে দৃশ্যমান"},{"pt-BR","Visível como %@"},{"ru","Виден как %@"},{"ur","%@ کے طور پر نظر آتا ہے"},{"id","Terlihat sebagai %@"},{"ja","%@ として表示"}
        };
        d["Sichtbar als %@"] = radio;
        var ok = new Dictionary<string, string> {
            {"en","OK"},{"zh-Hans","好"},{"hi","ठीक"},{"es","OK"},{"fr","OK"},{"ar","موافق"},
            {"bn","ঠিক আছে"},{"pt-BR","OK"},{"ru","ОК"},{"ur","ٹھیک"},{"id","Oke"},{"ja","OK"}
        };
        d["OK"] = ok;
        var noPhone = new Dictionary<string, string> {
            {"en","Connect the phone. The ticks belong to that phone."},{"zh-Hans","连接手机。勾选只属于这台手机。"},{"hi","फ़ोन जोड़ें। निशान उसी फ़ोन के हैं।"},{"es","Conecta el teléfono. Las marcas son de ese teléfono."},
            {"fr","Connecte le téléphone. Les coches valent pour ce téléphone."},{"ar","صل الهاتف. العلامات تخص هذا الهاتف."},{"bn","ফোন সংযুক্ত করুন। টিক এই ফোনের।"},{"pt-BR","Conecte o telefone. As marcas valem para esse telefone."},
            {"ru","Подключите телефон. Отметки относятся к этому телефону."},{"ur","فون جوڑیں۔ نشان اسی فون کے ہیں۔"},{"id","Hubungkan ponsel. Centang berlaku untuk ponsel ini."},{"ja","スマホを接続してください。チェックはこのスマホのものです。"}
        };
        d["Verbinde das Handy. Die Haken gelten für dieses Smartphone."] = noPhone;
        var forPhone = new Dictionary<string, string> {
            {"en","Buttons for %@. Another computer keeps its own set."},{"zh-Hans","%@ 的按钮。另一台电脑保留自己的选择。"},{"hi","%@ के बटन। दूसरा कंप्यूटर अपनी पसंद रखता है।"},{"es","Botones para %@. Otro ordenador conserva su propia selección."},
            {"fr","Boutons pour %@. Un autre ordinateur garde sa propre sélection."},{"ar","أزرار %@. يحتفظ حاسوب آخر باختياره."},{"bn","%@ এর বোতাম। অন্য কম্পিউটার নিজের বাছাই রাখে।"},{"pt-BR","Botões para %@. Outro computador mantém a própria seleção."},
            {"ru","Кнопки для %@. Другой компьютер хранит свой набор."},{"ur","%@ کے بٹن۔ دوسرا کمپیوٹر اپنی پسند رکھتا ہے۔"},{"id","Tombol untuk %@. Komputer lain menyimpan pilihannya sendiri."},{"ja","%@ のボタン。別のパソコンは自分の選択を保ちます。"}
        };
        d["Buttons für %@. Ein anderer Rechner behält seine eigene Auswahl."] = forPhone;
        // Two separate keys exist for the "no programs found" message, one naming a Mac and one
        // naming the computer in general. Each has its own translations, and the caller chooses
        // which key it passes.
        var noApps = new Dictionary<string, string> {
            {"en","No programs were found on this Mac."},{"zh-Hans","在这台 Mac 上没有找到程序。"},{"hi","इस Mac पर कोई प्रोग्राम नहीं मिला।"},{"es","No se encontraron programas en este Mac."},
            {"fr","Aucun programme trouvé sur ce Mac."},{"ar","لم يُعثر على برامج على هذا الـ Mac."},{"bn","এই ম্যাকে কোনো প্রোগ্রাম পাওয়া যায়নি।"},{"pt-BR","Nenhum programa encontrado neste Mac."},
            {"ru","На этом Mac программы не найдены."},{"ur","اس میک پر کوئی پروگرام نہیں ملا۔"},{"id","Tidak ada program di Mac ini."},{"ja","このMacではプログラムが見つかりません。"}
        };
        d["Auf diesem Mac wurden keine Programme gefunden."] = noApps;
        var noAppsPC = new Dictionary<string, string> {
            {"en","No programs were found on this computer."},{"zh-Hans","在这台电脑上没有找到程序。"},{"hi","इस कंप्यूटर पर कोई प्रोग्राम नहीं मिला।"},{"es","No se encontraron programas en este ordenador."},
            {"fr","Aucun programme trouvé sur cet ordinateur."},{"ar","لم يُعثر على برامج على هذا الحاسوب."},{"bn","এই কম্পিউটারে কোনো প্রোগ্রাম পাওয়া যায়নি।"},{"pt-BR","Nenhum programa encontrado neste computador."},
            {"ru","На этом компьютере программы не найдены."},{"ur","اس کمپیوٹر پر کوئی پروگرام نہیں ملا۔"},{"id","Tidak ada program di komputer ini."},{"ja","このパソコンではプログラムが見つかりません。"}
        };
        d["Auf diesem Rechner wurden keine Programme gefunden."] = noAppsPC;
        // The program name Tippdeck appears unchanged in every translation and is not translated.
        var already = new Dictionary<string, string> {
            {"en","Tippdeck is already running. The icon sits by the clock, among the hidden icons."},{"zh-Hans","Tippdeck 已在运行。图标在时钟旁的隐藏图标里。"},
            {"hi","Tippdeck पहले से चल रहा है। चिह्न घड़ी के पास छिपे चिह्नों में है।"},{"es","Tippdeck ya está en marcha. El icono está junto al reloj, entre los iconos ocultos."},
            {"fr","Tippdeck tourne déjà. L’icône est près de l’horloge, parmi les icônes masquées."},{"ar","Tippdeck يعمل بالفعل. الأيقونة بجانب الساعة ضمن الأيقونات المخفية."},
            {"bn","Tippdeck আগে থেকেই চলছে। আইকন ঘড়ির পাশে লুকানো আইকনে।"},{"pt-BR","O Tippdeck já está em execução. O ícone fica junto ao relógio, entre os ícones ocultos."},
            {"ru","Tippdeck уже запущен. Значок рядом с часами, среди скрытых."},{"ur","Tippdeck پہلے سے چل رہا ہے۔ نشان گھڑی کے پاس چھپے نشانوں میں ہے۔"},
            {"id","Tippdeck sudah berjalan. Ikon ada di samping jam, di antara ikon tersembunyi."},{"ja","Tippdeckはすでに動いています。アイコンは時計のそばの隠れたアイコンにあります。"}
        };
        d["Tippdeck läuft schon. Das Symbol sitzt neben der Uhr, bei den ausgeblendeten Symbolen."] = already;
        var status = new Dictionary<string, string> {
            {"en","Permission does not cover this version"},{"zh-Hans","权限不适用于这个版本"},{"hi","अनुमति इस संस्करण पर लागू नहीं"},{"es","El permiso no vale para esta versión"},
            {"fr","L’autorisation ne vaut pas pour cette version"},{"ar","الإذن لا يشمل هذا الإصدار"},{"bn","অনুমতি এই সংস্করণে খাটে না"},{"pt-BR","A permissão não vale para esta versão"},
            {"ru","Разрешение не действует для этой версии"},{"ur","اجازت اس ورژن پر لاگو نہیں"},{"id","Izin tidak berlaku untuk versi ini"},{"ja","許可はこのバージョンには当たりません"}
        };
        d["Die Freigabe gilt nicht für diese Version"] = status;
        // The names TippdeckEmpfaenger and macOS stay literal in every language, so the user sees
        // the same name as in the system settings.
        var why = new Dictionary<string, string> {
            {"en","The switch is on for an older file. macOS therefore drops the keystrokes of this version, even if the list looks enabled. Turn TippdeckEmpfaenger off and on again under device control. Then quit the program and open it again."},
            {"zh-Hans","开关开在旧文件上。因此 macOS 不会放行这个版本的按键，即使列表看起来已打开。请在设备控制里关掉再打开 TippdeckEmpfaenger。然后退出并重新打开。"},
            {"hi","स्विच पुरानी फ़ाइल के लिए चालू है। इसलिए macOS इस संस्करण की कुंजियाँ नहीं भेजता। डिवाइस नियंत्रण में TippdeckEmpfaenger को बंद करके फिर चालू करें। फिर प्रोग्राम बंद करके दोबारा खोलें।"},
            {"es","El interruptor está activo para un archivo antiguo. macOS no deja pasar las teclas de esta versión. Apaga y vuelve a encender TippdeckEmpfaenger en control del dispositivo. Luego cierra el programa y ábrelo de nuevo."},
            {"fr","Le bouton est actif pour un ancien fichier. macOS bloque donc les touches de cette version. Désactive puis réactive TippdeckEmpfaenger dans le contrôle de l’appareil. Quitte ensuite le programme et rouvre-le."},
            {"ar","المفتاح مفعّل لملف أقدم. لذلك لا يمرر macOS مفاتيح هذا الإصدار. أوقف TippdeckEmpfaenger ثم شغّله من التحكم بالجهاز. ثم أنهِ البرنامج وافتحه من جديد."},
            {"bn","সুইচ পুরনো ফাইলে চালু। তাই macOS এই সংস্করণের কী পাঠায় না। ডিভাইস নিয়ন্ত্রণে TippdeckEmpfaenger বন্ধ করে আবার চালু করুন। তারপর প্রোগ্রাম বন্ধ করে খুলুন।"},
            {"pt-BR","O interruptor está ligado para um arquivo antigo. O macOS não deixa passar as teclas desta versão. Desligue e ligue TippdeckEmpfaenger no controle do dispositivo. Depois encerre o programa e abra de novo."},
            {"ru","Переключатель включён для старого файла. macOS не пропускает клавиши этой версии. Выключите и снова включите TippdeckEmpfaenger в управлении устройством. Затем завершите программу и откройте её снова."},
            {"ur","سوئچ پرانی فائل کے لیے چالو ہے۔ اس لیے macOS اس ورژن کی کلیدیں نہیں جانے دیتا۔ ڈیوائس کنٹرول میں TippdeckEmpfaenger بند کر کے دوبارہ چلائیں۔ پھر پروگرام بند کر کے کھولیں۔"},
            {"id","Sakelar menyala untuk file lama. macOS tidak melewatkan tombol versi ini. Matikan lalu nyalakan TippdeckEmpfaenger di kontrol perangkat. Lalu tutup program dan buka lagi."},
            {"ja","スイッチは古いファイルに対してオンです。そのためmacOSはこのバージョンのキーを通しません。デバイス制御でTippdeckEmpfaengerをオフにしてからオンにしてください。その後プログラムを終了して開き直します。"}
        };
        // One of the longest keys. It must stay identical to the caller's string, including the
        // repeated sentence structure and every period.
        d["Der Schalter ist für eine ältere Datei an. macOS lässt die Tasten dieser Version deshalb nicht durch, auch wenn die Liste eingeschaltet aussieht. Schalte TippdeckEmpfaenger in Gerätesteuerung und Datenzugriff aus und wieder ein. Beende danach das Programm und öffne es neu."] = why;
        // TippdeckBluetooth likewise stays untranslated in every language.
        var whyBt = new Dictionary<string, string> {
            {"en","Turn on TippdeckBluetooth under device control. Then quit the program and open it again. Only then does the text arrive."},
            {"zh-Hans","请在设备控制中打开 TippdeckBluetooth。然后退出并重新打开。之后文字才会到达。"},
            {"hi","डिवाइस नियंत्रण में TippdeckBluetooth चालू करें। फिर प्रोग्राम बंद करके दोबारा खोलें। तभी पाठ पहुँचता है।"},
            {"es","Activa TippdeckBluetooth en control del dispositivo. Luego cierra el programa y ábrelo de nuevo. Solo entonces llega el texto."},
            {"fr","Active TippdeckBluetooth dans le contrôle de l’appareil. Quitte ensuite le programme et rouvre-le. Le texte n’arrive qu’alors."},
            {"ar","شغّل TippdeckBluetooth في التحكم بالجهاز. ثم أنهِ البرنامج وافتحه من جديد. حينها فقط يصل النص."},
            {"bn","ডিভাইস নিয়ন্ত্রণে TippdeckBluetooth চালু করুন। তারপর প্রোগ্রাম বন্ধ করে খুলুন। তারপরই লেখা আসে।"},
            {"pt-BR","Ative TippdeckBluetooth no controle do dispositivo. Depois encerre o programa e abra de novo. Só então o texto chega."},
            {"ru","Включите TippdeckBluetooth в управлении устройством. Затем завершите программу и откройте её снова. Только тогда приходит текст."},
            {"ur","ڈیوائس کنٹرول میں TippdeckBluetooth چالو کریں۔ پھر پروگرام بند کر کے کھولیں۔ تب ہی متن آتا ہے۔"},
            {"id","Nyalakan TippdeckBluetooth di kontrol perangkat. Lalu tutup program dan buka lagi. Baru kemudian teks sampai."},
            {"ja","デバイス制御でTippdeckBluetoothをオンにしてください。その後プログラムを終了して開き直します。そうして初めて文字が届きます。"}
        };
        d["Schalte TippdeckBluetooth in Gerätesteuerung und Datenzugriff ein. Beende danach das Programm und öffne es neu. Erst dann kommt der Text an."] = whyBt;
        var openSettings = new Dictionary<string, string> {
            {"en","Open Settings"},{"zh-Hans","打开设置"},{"hi","सेटिंग खोलें"},{"es","Abrir ajustes"},{"fr","Ouvrir les réglages"},{"ar","فتح الإعدادات"},
            {"bn","সেটিংস খুলুন"},{"pt-BR","Abrir Ajustes"},{"ru","Открыть настройки"},{"ur","سیٹنگز کھولیں"},{"id","Buka Pengaturan"},{"ja","設定を開く"}
        };
        d["Einstellungen öffnen"] = openSettings;
        var later = new Dictionary<string, string> {
            {"en","Later"},{"zh-Hans","稍后"},{"hi","बाद में"},{"es","Más tarde"},{"fr","Plus tard"},{"ar","لاحقًا"},
            {"bn","পরে"},{"pt-BR","Mais tarde"},{"ru","Позже"},{"ur","بعد میں"},{"id","Nanti"},{"ja","あとで"}
        };
        d["Später"] = later;
        var forThis = new Dictionary<string, string> {
            {"en","All programs"},{"zh-Hans","全部程序"},{"hi","सभी प्रोग्राम"},{"es","Todos los programas"},{"fr","Tous les programmes"},{"ar","كل البرامج"},
            {"bn","সব প্রোগ্রাম"},{"pt-BR","Todos os programas"},{"ru","Все программы"},{"ur","تمام پروگرام"},{"id","Semua program"},{"ja","すべてのプログラム"}
        };
        d["Alle Programme"] = forThis;
        // The local variable names in this method only connect each map to the assignment that
        // follows. The German key on that assignment decides what T finds.
        var think = new Dictionary<string, string> { {"en","Selected"},{"zh-Hans","已选择"},{"hi","चुने हुए"},{"es","Elegidos"},{"fr","Choisis"},{"ar","المحدد"},
            {"bn","নির্বাচিত"},{"pt-BR","Escolhidos"},{"ru","Выбрано"},{"ur","منتخب"},{"id","Terpilih"},{"ja","選択済み"} };
        d["Ausgewählt"] = think;
        var none = new Dictionary<string, string> {
            {"en","Nothing selected yet."},{"zh-Hans","还没有选择。"},{"hi","अभी कुछ नहीं चुना।"},{"es","Todavía no hay nada elegido."},
            {"fr","Rien n’est choisi pour l’instant."},{"ar","لم يُختر شيء بعد."},{"bn","এখনো কিছু নির্বাচিত নয়।"},{"pt-BR","Nada escolhido ainda."},
            {"ru","Пока ничего не выбрано."},{"ur","ابھی کچھ منتخب نہیں۔"},{"id","Belum ada yang dipilih."},{"ja","まだ何も選んでいません。"}
        };
        d["Noch nichts ausgewählt."] = none;
        var remove = new Dictionary<string, string> {
            {"en","Remove"},{"zh-Hans","移除"},{"hi","हटाएँ"},{"es","Quitar"},{"fr","Retirer"},{"ar","إزالة"},
            {"bn","সরান"},{"pt-BR","Remover"},{"ru","Убрать"},{"ur","ہٹائیں"},{"id","Hapus"},{"ja","外す"}
        };
        d["Entfernen"] = remove;
        var macros = new Dictionary<string, string> {
            {"en","Macros"},{"zh-Hans","宏"},{"hi","मैक्रो"},{"es","Macros"},{"fr","Macros"},{"ar","وحدات"},
            {"bn","ম্যাক্রো"},{"pt-BR","Macros"},{"ru","Макросы"},{"ur","میکرو"},{"id","Makro"},{"ja","マクロ"}
        };
        d["Makros"] = macros;
        var preview = new Dictionary<string, string> {
            {"en","Preview"},{"zh-Hans","预览"},{"hi","झलक"},{"es","Vista previa"},{"fr","Aperçu"},{"ar","معاينة"},
            {"bn","প্রিভিউ"},{"pt-BR","Prévia"},{"ru","Просмотр"},{"ur","پیش منظر"},{"id","Pratinjau"},{"ja","プレビュー"}
        };
        d["Vorschau"] = preview;
        var vdown = new Dictionary<string, string> {
            {"en","Quieter"},{"zh-Hans","音量减"},{"hi","धीमा"},{"es","Más bajo"},{"fr","Moins fort"},{"ar","أخفض"},
            {"bn","আস্তে"},{"pt-BR","Mais baixo"},{"ru","Тише"},{"ur","آہستہ"},{"id","Pelankan"},{"ja","音量を下げる"}
        };
        d["Leiser"] = vdown;
        var vup = new Dictionary<string, string> {
            {"en","Louder"},{"zh-Hans","音量加"},{"hi","तेज़"},{"es","Más alto"},{"fr","Plus fort"},{"ar","أعلى"},
            {"bn","জোরে"},{"pt-BR","Mais alto"},{"ru","Громче"},{"ur","اونچا"},{"id","Keraskan"},{"ja","音量を上げる"}
        };
        d["Lauter"] = vup;
        var mute = new Dictionary<string, string> {
            {"en","Mute"},{"zh-Hans","静音"},{"hi","मौन"},{"es","Silencio"},{"fr","Muet"},{"ar","كتم"},
            {"bn","নিঃশব্দ"},{"pt-BR","Mudo"},{"ru","Без звука"},{"ur","خاموش"},{"id","Senyap"},{"ja","ミュート"}
        };
        d["Stumm"] = mute;
        var play = new Dictionary<string, string> {
            {"en","Play"},{"zh-Hans","播放"},{"hi","चलाएँ"},{"es","Reproducir"},{"fr","Lecture"},{"ar","تشغيل"},
            {"bn","চালান"},{"pt-BR","Reproduzir"},{"ru","Воспроизведение"},{"ur","چلائیں"},{"id","Putar"},{"ja","再生"}
        };
        d["Wiedergabe"] = play;
        var prev = new Dictionary<string, string> {
            {"en","Previous"},{"zh-Hans","上一首"},{"hi","पिछला"},{"es","Anterior"},{"fr","Précédent"},{"ar","السابق"},
            {"bn","আগেরটি"},{"pt-BR","Anterior"},{"ru","Предыдущий"},{"ur","پچھلا"},{"id","Sebelumnya"},{"ja","前へ"}
        };
        d["Vorheriger Titel"] = prev;
        var nxt = new Dictionary<string, string> {
            {"en","Next"},{"zh-Hans","下一首"},{"hi","अगला"},{"es","Siguiente"},{"fr","Suivant"},{"ar","التالي"},
            {"bn","পরেরটি"},{"pt-BR","Próximo"},{"ru","Следующий"},{"ur","اگلا"},{"id","Berikutnya"},{"ja","次へ"}
        };
        d["Nächster Titel"] = nxt;
        var dim = new Dictionary<string, string> {
            {"en","Dimmer"},{"zh-Hans","变暗"},{"hi","धुंधला"},{"es","Más oscuro"},{"fr","Plus sombre"},{"ar","أغمق"},
            {"bn","আবছা"},{"pt-BR","Mais escuro"},{"ru","Темнее"},{"ur","مدھم"},{"id","Gelapkan"},{"ja","暗く"}
        };
        d["Dunkler"] = dim;
        var bri = new Dictionary<string, string> {
            {"en","Brighter"},{"zh-Hans","变亮"},{"hi","उजला"},{"es","Más claro"},{"fr","Plus clair"},{"ar","أفتح"},
            {"bn","উজ্জ্বল"},{"pt-BR","Mais claro"},{"ru","Светлее"},{"ur","روشن"},{"id","Cerahkan"},{"ja","明るく"}
        };
        d["Heller"] = bri;
        var weatherPlace = new Dictionary<string, string> {
            {"en","Place for weather and sun"},{"zh-Hans","天气和太阳的地点"},{"hi","मौसम और सूरज का स्थान"},{"es","Lugar para el tiempo y el sol"},
            {"fr","Lieu pour la météo et le soleil"},{"ar","مكان الطقس والشمس"},{"bn","আবহাওয়া ও সূর্যের জায়গা"},{"pt-BR","Lugar para o tempo e o sol"},
            {"ru","Место для погоды и солнца"},{"ur","موسم اور سورج کی جگہ"},{"id","Tempat untuk cuaca dan matahari"},{"ja","天気と太陽の場所"}
        };
        d["Ort für Wetter und Sonne"] = weatherPlace;
        var city = new Dictionary<string, string> {
            {"en","City"},{"zh-Hans","城市"},{"hi","शहर"},{"es","Ciudad"},{"fr","Ville"},{"ar","مدينة"},
            {"bn","শহর"},{"pt-BR","Cidade"},{"ru","Город"},{"ur","شہر"},{"id","Kota"},{"ja","都市"}
        };
        d["Stadt"] = city;
        var frameFolder = new Dictionary<string, string> {
            {"en","Folder for the photo frame"},{"zh-Hans","相框的文件夹"},{"hi","फोटो फ्रेम का फ़ोल्डर"},{"es","Carpeta del marco de fotos"},
            {"fr","Dossier du cadre photo"},{"ar","مجلد إطار الصور"},{"bn","ফটো ফ্রেমের ফোল্ডার"},{"pt-BR","Pasta da moldura"},
            {"ru","Папка для фоторамки"},{"ur","فوٹو فریم کا فولڈر"},{"id","Folder bingkai foto"},{"ja","フォトフレームのフォルダ"}
        };
        d["Ordner für den Fotorahmen"] = frameFolder;
        var discordAccount = new Dictionary<string, string> {
            {"en","Discord sign-in"},{"zh-Hans","Discord 登录"},{"hi","Discord साइन-इन"},{"es","Inicio de Discord"},{"fr","Connexion Discord"},{"ar","تسجيل Discord"},
            {"bn","Discord সাইন-ইন"},{"pt-BR","Entrada no Discord"},{"ru","Вход в Discord"},{"ur","Discord سائن ان"},{"id","Masuk Discord"},{"ja","Discord のログイン"}
        };
        d["Discord Anmeldung"] = discordAccount;
        var discordHint = new Dictionary<string, string> {
            {"en","The Discord app has to be running on this computer. After saving, Discord asks for approval."},
            {"zh-Hans","Discord 应用必须在这台电脑上运行。保存后会在那里请求许可。"},
            {"hi","Discord ऐप इस कंप्यूटर पर चलना चाहिए। सहेजने के बाद वहाँ अनुमति माँगी जाती है।"},
            {"es","La app de Discord tiene que estar abierta en este ordenador. Después de guardar pide permiso."},
            {"fr","L’application Discord doit tourner sur cet ordinateur. Après l’enregistrement, elle demande l’autorisation."},
            {"ar","يجب أن يعمل تطبيق Discord على هذا الحاسوب. بعد الحفظ يظهر طلب الإذن."},
            {"bn","Discord অ্যাপ এই কম্পিউটারে চলতে হবে। সেভের পর সেখানে অনুমতি চাওয়া হয়।"},
            {"pt-BR","O aplicativo Discord precisa estar aberto neste computador. Depois de salvar, ele pede permissão."},
            {"ru","Приложение Discord должно быть запущено на этом компьютере. После сохранения оно попросит разрешение."},
            {"ur","Discord ایپ اس کمپیوٹر پر چلنی چاہیے۔ محفوظ کرنے کے بعد وہاں اجازت مانگی جاتی ہے۔"},
            {"id","Aplikasi Discord harus berjalan di komputer ini. Setelah disimpan, Discord meminta izin."},
            {"ja","Discord アプリがこのパソコンで動いている必要があります。保存すると承認を求めます。"}
        };
        d["Die Discord-App muss auf diesem Rechner laufen. Nach dem Speichern erscheint dort die Freigabe."] = discordHint;
        var clientId = new Dictionary<string, string> {
            {"en","Client ID"},{"zh-Hans","客户端 ID"},{"hi","क्लाइंट आईडी"},{"es","ID de cliente"},{"fr","ID client"},{"ar","معرّف العميل"},
            {"bn","ক্লায়েন্ট আইডি"},{"pt-BR","ID do cliente"},{"ru","ID клиента"},{"ur","کلائنٹ آئی ڈی"},{"id","ID klien"},{"ja","クライアント ID"}
        };
        d["Client-ID"] = clientId;
        var clientSecret = new Dictionary<string, string> {
            {"en","Client secret"},{"zh-Hans","客户端密钥"},{"hi","क्लाइंट सीक्रेट"},{"es","Secreto de cliente"},{"fr","Secret client"},{"ar","سر العميل"},
            {"bn","ক্লায়েন্ট সিক্রেট"},{"pt-BR","Segredo do cliente"},{"ru","Секрет клиента"},{"ur","کلائنٹ سیکرٹ"},{"id","Rahasia klien"},{"ja","クライアントシークレット"}
        };
        d["Client-Geheimnis"] = clientSecret;
        var steamAccount = new Dictionary<string, string> {
            {"en","Steam sign-in"},{"zh-Hans","Steam 登录"},{"hi","Steam साइन-इन"},{"es","Inicio de Steam"},{"fr","Connexion Steam"},{"ar","تسجيل Steam"},
            {"bn","Steam সাইন-ইন"},{"pt-BR","Entrada no Steam"},{"ru","Вход в Steam"},{"ur","Steam سائن ان"},{"id","Masuk Steam"},{"ja","Steam のログイン"}
        };
        d["Steam Anmeldung"] = steamAccount;
        var steamApiKey = new Dictionary<string, string> {
            {"en","Steam key"},{"zh-Hans","Steam 密钥"},{"hi","Steam कुंजी"},{"es","Clave de Steam"},{"fr","Clé Steam"},{"ar","مفتاح Steam"},
            {"bn","Steam কী"},{"pt-BR","Chave do Steam"},{"ru","Ключ Steam"},{"ur","Steam کلید"},{"id","Kunci Steam"},{"ja","Steam キー"}
        };
        d["Steam-Schlüssel"] = steamApiKey;
        var steamUser = new Dictionary<string, string> {
            {"en","Steam profile or SteamID"},{"zh-Hans","Steam 个人资料或 SteamID"},{"hi","Steam प्रोफ़ाइल या SteamID"},{"es","Perfil de Steam o SteamID"},
            {"fr","Profil Steam ou SteamID"},{"ar","ملف Steam أو SteamID"},{"bn","Steam প্রোফাইল বা SteamID"},{"pt-BR","Perfil Steam ou SteamID"},
            {"ru","Профиль Steam или SteamID"},{"ur","Steam پروفائل یا SteamID"},{"id","Profil Steam atau SteamID"},{"ja","Steam プロフィールまたは SteamID"}
        };
        d["Steam-Profil oder SteamID"] = steamUser;
        var save = new Dictionary<string, string> {
            {"en","Save"},{"zh-Hans","保存"},{"hi","सहेजें"},{"es","Guardar"},{"fr","Enregistrer"},{"ar","حفظ"},
            {"bn","সেভ"},{"pt-BR","Salvar"},{"ru","Сохранить"},{"ur","محفوظ کریں"},{"id","Simpan"},{"ja","保存"}
        };
        d["Speichern"] = save;
        var cancel = new Dictionary<string, string> {
            {"en","Cancel"},{"zh-Hans","取消"},{"hi","रद्द करें"},{"es","Cancelar"},{"fr","Annuler"},{"ar","إلغاء"},
            {"bn","বাতিল"},{"pt-BR","Cancelar"},{"ru","Отмена"},{"ur","منسوخ"},{"id","Batal"},{"ja","キャンセル"}
        };
        d["Abbrechen"] = cancel;
        // Weather conditions, each keyed by a short German word. A caller that builds such a word
        // some other way must produce exactly these keys, including the capital letter, or the
        // German word is shown.
        var wClear = new Dictionary<string, string> {
            {"en","Clear"},{"zh-Hans","晴"},{"hi","साफ़"},{"es","Despejado"},{"fr","Dégagé"},{"ar","صحو"},
            {"bn","পরিষ্কার"},{"pt-BR","Limpo"},{"ru","Ясно"},{"ur","صاف"},{"id","Cerah"},{"ja","晴れ"}
        };
        d["Klar"] = wClear;
        var wMostlyClear = new Dictionary<string, string> {
            {"en","Mostly clear"},{"zh-Hans","大部晴朗"},{"hi","अधिकतर साफ़"},{"es","Mayormente despejado"},{"fr","Plutôt dégagé"},{"ar","صاف في الغالب"},
            {"bn","বেশিরভাগ পরিষ্কার"},{"pt-BR","Quase limpo"},{"ru","Малооблачно"},{"ur","زیادہ تر صاف"},{"id","Sebagian besar cerah"},{"ja","ほぼ晴れ"}
        };
        d["Überwiegend klar"] = wMostlyClear;
        var wCloudy = new Dictionary<string, string> {
            {"en","Cloudy"},{"zh-Hans","多云"},{"hi","बादल"},{"es","Nublado"},{"fr","Nuageux"},{"ar","غائم"},
            {"bn","মেঘলা"},{"pt-BR","Nublado"},{"ru","Облачно"},{"ur","ابر آلود"},{"id","Berawan"},{"ja","くもり"}
        };
        d["Bewölkt"] = wCloudy;
        var wFog = new Dictionary<string, string> {
            {"en","Fog"},{"zh-Hans","雾"},{"hi","कोहरा"},{"es","Niebla"},{"fr","Brouillard"},{"ar","ضباب"},
            {"bn","কুয়াশা"},{"pt-BR","Neblina"},{"ru","Туман"},{"ur","دھند"},{"id","Kabut"},{"ja","霧"}
        };
        d["Nebel"] = wFog;
        var wDrizzle = new Dictionary<string, string> {
            {"en","Drizzle"},{"zh-Hans","毛毛雨"},{"hi","बूंदाबांदी"},{"es","Llovizna"},{"fr","Bruine"},{"ar","رذاذ"},
            {"bn","গুঁড়ি গুঁড়ি বৃষ্টি"},{"pt-BR","Garoa"},{"ru","Морось"},{"ur","بونداباندی"},{"id","Gerimis"},{"ja","霧雨"}
        };
        d["Niesel"] = wDrizzle;
        var wRain = new Dictionary<string, string> {
            {"en","Rain"},{"zh-Hans","雨"},{"hi","बारिश"},{"es","Lluvia"},{"fr","Pluie"},{"ar","مطر"},
            {"bn","বৃষ্টি"},{"pt-BR","Chuva"},{"ru","Дождь"},{"ur","بارش"},{"id","Hujan"},{"ja","雨"}
        };
        d["Regen"] = wRain;
        var wSnow = new Dictionary<string, string> {
            {"en","Snow"},{"zh-Hans","雪"},{"hi","बर्फ"},{"es","Nieve"},{"fr","Neige"},{"ar","ثلج"},
            {"bn","তুষার"},{"pt-BR","Neve"},{"ru","Снег"},{"ur","برف"},{"id","Salju"},{"ja","雪"}
        };
        d["Schnee"] = wSnow;
        var wShowers = new Dictionary<string, string> {
            {"en","Showers"},{"zh-Hans","阵雨"},{"hi","बौछार"},{"es","Chubascos"},{"fr","Averses"},{"ar","زخات"},
            {"bn","ঝরনা বৃষ্টি"},{"pt-BR","Pancadas"},{"ru","Ливни"},{"ur","پھوار"},{"id","Hujan deras"},{"ja","にわか雨"}
        };
        d["Schauer"] = wShowers;
        var wStorm = new Dictionary<string, string> {
            {"en","Thunderstorm"},{"zh-Hans","雷暴"},{"hi","आँधी"},{"es","Tormenta"},{"fr","Orage"},{"ar","عاصفة"},
            {"bn","বজ্রঝড়"},{"pt-BR","Tempestade"},{"ru","Гроза"},{"ur","طوفان"},{"id","Badai"},{"ja","雷雨"}
        };
        d["Gewitter"] = wStorm;
        // Status texts for the Discord connection. Like every entry here, they translate only
        // fixed text and carry no placeholder.
        var discNone = new Dictionary<string, string> {
            {"en","Not in a voice channel"},{"zh-Hans","不在语音频道"},{"hi","वॉइस चैनल में नहीं"},{"es","No está en un canal de voz"},
            {"fr","Pas dans un salon vocal"},{"ar","ليس في قناة صوتية"},{"bn","ভয়েস চ্যানেলে নেই"},{"pt-BR","Fora de um canal de voz"},
            {"ru","Не в голосовом канале"},{"ur","آواز والے چینل میں نہیں"},{"id","Tidak di kanal suara"},{"ja","ボイスチャンネルにいません"}
        };
        d["Nicht im Sprachkanal"] = discNone;
        var discPending = new Dictionary<string, string> {
            {"en","Approve it in Discord"},{"zh-Hans","请在 Discord 中确认"},{"hi","Discord में पुष्टि करें"},{"es","Confírmalo en Discord"},
            {"fr","Confirme dans Discord"},{"ar","أكد في Discord"},{"bn","Discord-এ নিশ্চিত করুন"},{"pt-BR","Confirme no Discord"},
            {"ru","Подтвердите в Discord"},{"ur","Discord میں تصدیق کریں"},{"id","Setujui di Discord"},{"ja","Discord で承認してください"}
        };
        d["Bitte in Discord bestätigen"] = discPending;
        var discOff = new Dictionary<string, string> {
            {"en","Discord is not running"},{"zh-Hans","Discord 没有运行"},{"hi","Discord नहीं चल रहा"},{"es","Discord no está abierto"},
            {"fr","Discord ne tourne pas"},{"ar","Discord لا يعمل"},{"bn","Discord চলছে না"},{"pt-BR","O Discord não está aberto"},
            {"ru","Discord не запущен"},{"ur","Discord نہیں چل رہا"},{"id","Discord tidak berjalan"},{"ja","Discord は動いていません"}
        };
        d["Discord läuft nicht"] = discOff;
        // These keys begin with a lowercase letter; because the lookup is case-sensitive, a
        // capitalised form such as "Ist online" would not match.
        var isOnline = new Dictionary<string, string> {
            {"en","is online"},{"zh-Hans","在线"},{"hi","ऑनलाइन है"},{"es","está en línea"},{"fr","est en ligne"},{"ar","متصل"},
            {"bn","অনলাইনে আছে"},{"pt-BR","está online"},{"ru","в сети"},{"ur","آن لائن ہے"},{"id","sedang online"},{"ja","オンラインです"}
        };
        d["ist online"] = isOnline;
        var isOffline = new Dictionary<string, string> {
            {"en","is offline"},{"zh-Hans","离线"},{"hi","ऑफ़लाइन है"},{"es","está desconectado"},{"fr","est hors ligne"},{"ar","غير متصل"},
            {"bn","অফলাইনে আছে"},{"pt-BR","está offline"},{"ru","не в сети"},{"ur","آف لائن ہے"},{"id","sedang offline"},{"ja","オフラインです"}
        };
        d["ist offline"] = isOffline;
        // Placeholder entry: the argument to F is placed before or after the verb depending on the
        // language.
        var playing = new Dictionary<string, string> {
            {"en","is playing %@"},{"zh-Hans","正在玩 %@"},{"hi","%@ खेल रहा है"},{"es","está jugando %@"},{"fr","joue à %@"},{"ar","يلعب %@"},
            {"bn","%@ খেলছে"},{"pt-BR","está jogando %@"},{"ru","играет в %@"},{"ur","%@ کھیل رہا ہے"},{"id","sedang bermain %@"},{"ja","%@ をプレイ中"}
        };
        d["spielt %@"] = playing;
        var needPlace = new Dictionary<string, string> {
            {"en","Enter a place in the program."},{"zh-Hans","请在程序里填写地点。"},{"hi","प्रोग्राम में स्थान लिखें।"},{"es","Escribe un lugar en el programa."},
            {"fr","Indique un lieu dans le programme."},{"ar","أدخل مكانًا في البرنامج."},{"bn","প্রোগ্রামে একটি জায়গা লিখুন।"},{"pt-BR","Digite um lugar no programa."},
            {"ru","Укажите место в программе."},{"ur","پروگرام میں جگہ لکھیں۔"},{"id","Isi tempat di program."},{"ja","プログラムに場所を入力してください。"}
        };
        d["Bitte im Programm einen Ort eintragen."] = needPlace;
        var needFolder = new Dictionary<string, string> {
            {"en","Choose a folder in the program."},{"zh-Hans","请在程序里选择文件夹。"},{"hi","प्रोग्राम में फ़ोल्डर चुनें।"},{"es","Elige una carpeta en el programa."},
            {"fr","Choisis un dossier dans le programme."},{"ar","اختر مجلدًا في البرنامج."},{"bn","প্রোগ্রামে একটি ফোল্ডার বেছে নিন।"},{"pt-BR","Escolha uma pasta no programa."},
            {"ru","Выберите папку в программе."},{"ur","پروگرام میں فولڈر چنیں۔"},{"id","Pilih folder di program."},{"ja","プログラムでフォルダを選んでください。"}
        };
        d["Bitte im Programm einen Ordner wählen."] = needFolder;
        var needAccount = new Dictionary<string, string> {
            {"en","Sign in from the program."},{"zh-Hans","请在程序里登录。"},{"hi","प्रोग्राम से साइन इन करें।"},{"es","Inicia sesión en el programa."},
            {"fr","Connecte-toi dans le programme."},{"ar","سجّل الدخول من البرنامج."},{"bn","প্রোগ্রাম থেকে সাইন ইন করুন।"},{"pt-BR","Entre pelo programa."},
            {"ru","Войдите в программе."},{"ur","پروگرام سے سائن ان کریں۔"},{"id","Masuk dari program."},{"ja","プログラムでログインしてください。"}
        };
        d["Bitte im Programm anmelden."] = needAccount;
        // The Russian entry is an abbreviation, while the other languages use the full word.
        var hours = new Dictionary<string, string> {
            {"en","hours"},{"zh-Hans","小时"},{"hi","घंटे"},{"es","horas"},{"fr","heures"},{"ar","ساعات"},
            {"bn","ঘণ্টা"},{"pt-BR","horas"},{"ru","ч"},{"ur","گھنٹے"},{"id","jam"},{"ja","時間"}
        };
        d["Stunden"] = hours;
        var gpuWaiting = new Dictionary<string, string> {
            {"en","No graphics card yet."},{"zh-Hans","还没有显卡。"},{"hi","अभी कोई ग्राफ़िक्स कार्ड नहीं।"},{"es","Todavía no hay tarjeta gráfica."},
            {"fr","Pas encore de carte graphique."},{"ar","لا توجد بطاقة رسوم بعد."},{"bn","এখনও কোনো গ্রাফিক্স কার্ড নেই।"},{"pt-BR","Ainda não há placa de vídeo."},
            {"ru","Видеокарты пока нет."},{"ur","ابھی کوئی گرافکس کارڈ نہیں۔"},{"id","Belum ada kartu grafis."},{"ja","グラフィックカードはまだありません。"}
        };
        d["Noch keine Grafikkarte."] = gpuWaiting;
        var click = new Dictionary<string, string> {
            {"en","Click"},{"zh-Hans","点击"},{"hi","क्लिक"},{"es","Clic"},{"fr","Clic"},{"ar","نقرة"},
            {"bn","ক্লিক"},{"pt-BR","Clique"},{"ru","Щелчок"},{"ur","کلک"},{"id","Klik"},{"ja","クリック"}
        };
        d["Klick"] = click;
        var rightClick = new Dictionary<string, string> {
            {"en","Right click"},{"zh-Hans","右键"},{"hi","राइट क्लिक"},{"es","Clic derecho"},{"fr","Clic droit"},{"ar","نقرة يمنى"},
            {"bn","ডান ক্লিক"},{"pt-BR","Clique direito"},{"ru","Правый щелчок"},{"ur","دایاں کلک"},{"id","Klik kanan"},{"ja","右クリック"}
        };
        d["Rechtsklick"] = rightClick;
        // The table is complete once returned; nothing in this class adds to or changes it
        // afterwards.
        return d;
    }

    /// <summary>
    /// Static field initializers run in textual order, so Choices and Supported exist before Build
    /// runs, although Build uses neither. The table is built on first use of the class and shared
    /// by every call of T and F.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, string>> Text = Build();

    /// <summary>
    /// Finds the text in three steps: the resolved language, then English, then the German key. For
    /// example, with "fr" resolved, T("Suchen") gives "Chercher"; T("Seite anlegen") has no "fr"
    /// entry and gives "Create page"; an unknown key is returned as it is.
    /// </summary>
    public static string T(string key)
    {
        // Resolved runs on every call and rereads the setting file. A new value written through
        // Code therefore applies to the next T call.
        string lang = Resolved();
        // German needs no lookup, since the key is already the German text. This also means a key
        // missing from the table looks correct when German is active.
        if (lang == "de") return key;
        Dictionary<string, string> languages;
        // The key must not be null when another language is active, because Dictionary.TryGetValue
        // throws ArgumentNullException for a null key. A key not in the table is shown in German.
        if (!Text.TryGetValue(key, out languages)) return key;
        string text;
        // Also covers entries with only "en": when the resolved language is "en" they are found
        // here directly.
        if (languages.TryGetValue(lang, out text)) return text;
        // English is the second choice for any language without its own entry in this map.
        if (languages.TryGetValue("en", out text)) return text;
        // Reached only when a map has neither the resolved language nor "en". The German key is
        // then the last resort.
        return key;
    }

    /// <summary>
    /// Translates first and substitutes afterwards, so "%@" lands wherever the chosen language puts
    /// it: with "en" resolved, F("Koppelcode %@", "4821") gives "Pairing code 4821". Replace
    /// changes every occurrence in one pass, so an argument that itself contains "%@" is not
    /// replaced again. String.Replace treats a null argument as empty, which removes the
    /// placeholder. A key without "%@" returns the same text as T.
    /// </summary>
    public static string F(string key, string arg) { return T(key).Replace("%@", arg); }

    /// <summary>
    /// True only for Arabic and Urdu, the two right-to-left codes in Supported. Like T, it resolves
    /// the language again on every read, so it follows a change of Code immediately.
    /// </summary>
    public static bool RightToLeftLanguage
    {
        get { string l = Resolved(); return l == "ar" || l == "ur"; }
    }
}
