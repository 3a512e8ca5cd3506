/*
 * Builds a fixed-size dialog that installs one of two program variants and then starts the
 * installed variant, with all visible text taken from one of two localized tables. Guides.Row
 * picks the table by the bluetooth flag and the row by language code, falling back to English and
 * then German. SetupForm reads that row once in its constructor and uses its five strings for the
 * window title, the two button captions and the two texts of the guide. A single button drives a
 * two-step flow through the phase field. The first click calls Program.Install and, if it returns
 * without throwing, swaps the guide for the done text and relabels the button. The next click
 * launches the installed executable and closes the window; an install error shows a message box
 * and leaves the window ready to try again.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

// The window that installs Tippdeck, or Tippdeck Bluetooth, and shows a short guide. After the
// install it names what was done, and the same button then starts the program and closes.

internal static class Guides
{
    // bluetooth, language code → [title, button, start, note, done]. note is shown above the
    // button; done is what the panel reads once everything is in place.
    private static readonly System.Collections.Generic.Dictionary<string, string[]> Wlan =
        new System.Collections.Generic.Dictionary<string, string[]>
        {
            { "de", new[] { "Tippdeck installieren", "Installieren", "Starten",
                "Tippdeck wird im Startmenü unter Programme abgelegt und startet mit Windows.\n\n" +
                "So läuft es:\n\n" +
                "1. Das Symbol sitzt neben der Uhr, oft bei den ausgeblendeten Symbolen. " +
                "Den Koppelcode liest du in diesem Menü ab.\n\n" +
                "2. Wenn Windows nach der Firewall fragt, wähle Ja. Dann darf das Handy im selben " +
                "WLAN Text schicken und Programme öffnen.\n\n" +
                "3. Falls Windows „Weitere Informationen“ zeigt, wähle dort „Trotzdem ausführen“.\n\n" +
                "4. Beenden stoppt Tippdeck. Du startest es wieder über das Startmenü unter Programme. " +
                "Nach der nächsten Anmeldung startet es von selbst.\n\n" +
                "5. In der App oben auf Verbinden tippen, diesen Rechner wählen und den Koppelcode eintragen.",
                "Tippdeck liegt jetzt im Startmenü unter Programme. Mit Starten öffnest du es. Das Symbol sitzt neben der Uhr. Nach Beenden startest du es dort wieder." } },
            { "en", new[] { "Install Tippdeck", "Install", "Start",
                "Tippdeck is placed in the Start menu under Programs and starts with Windows.\n\n" +
                "How to run it:\n\n" +
                "1. The icon sits by the clock, often among the hidden icons. The pairing code is in that menu.\n\n" +
                "2. If Windows asks about the firewall, choose Yes. Then the phone on the same Wi-Fi can send text and open programs.\n\n" +
                "3. If Windows shows More info, choose Run anyway there.\n\n" +
                "4. Quit stops Tippdeck. Start it again from the Start menu under Programs. It starts on its own at the next sign-in.\n\n" +
                "5. In the app tap Connect, choose this computer, and enter the pairing code.",
                "Tippdeck is now in the Start menu under Programs. Start opens it. The icon sits by the clock. After you quit, start it again from there." } },
            { "zh-Hans", new[] { "安装 Tippdeck", "安装", "启动",
                "Tippdeck 会放进开始菜单的“程序”里，并随 Windows 启动。\n\n" +
                "使用方法：\n\n" +
                "1. 图标在时钟旁边，常常在隐藏图标里。配对码在这个菜单里。\n\n" +
                "2. Windows 询问防火墙时选“是”。同一无线网上的手机就能发送文字并打开程序。\n\n" +
                "3. 如果 Windows 显示“更多信息”，在那里选“仍要运行”。\n\n" +
                "4. 退出会停止 Tippdeck。从开始菜单的“程序”里再次打开。下次登录时它会自己启动。\n\n" +
                "5. 在应用里点“连接”，选择这台电脑，输入配对码。",
                "Tippdeck 现在在开始菜单的“程序”里。点“启动”打开它。图标在时钟旁边。退出后从那里再次打开。" } },
            { "hi", new[] { "Tippdeck इंस्टॉल करें", "इंस्टॉल करें", "शुरू करें",
                "Tippdeck स्टार्ट मेनू में प्रोग्राम के नीचे आता है और Windows के साथ शुरू होता है।\n\n" +
                "इसे कैसे चलाएँ:\n\n" +
                "1. चिह्न घड़ी के पास होता है, अक्सर छिपे चिह्नों में। जोड़ कोड उसी मेनू में है।\n\n" +
                "2. Windows फ़ायरवॉल पूछे तो हाँ चुनें। उसी वाई-फ़ाई पर फ़ोन पाठ भेज सकता है और प्रोग्राम खोल सकता है।\n\n" +
                "3. Windows और जानकारी दिखाए तो वहाँ फिर भी चलाएँ चुनें।\n\n" +
                "4. समाप्त करने पर Tippdeck रुकता है। स्टार्ट मेनू में प्रोग्राम से फिर खोलें। अगली साइन-इन पर यह अपने आप शुरू होता है।\n\n" +
                "5. ऐप में जोड़ें पर टैप करें, यह कंप्यूटर चुनें और जोड़ कोड डालें।",
                "Tippdeck अब स्टार्ट मेनू में प्रोग्राम के नीचे है। शुरू करें उसे खोलता है। चिह्न घड़ी के पास है। समाप्त करने के बाद उसे वहीं से फिर खोलें।" } },
            { "es", new[] { "Instalar Tippdeck", "Instalar", "Iniciar",
                "Tippdeck se coloca en el menú Inicio, en Programas, y arranca con Windows.\n\n" +
                "Así se pone en marcha:\n\n" +
                "1. El icono está junto al reloj, a menudo entre los iconos ocultos. El código está en ese menú.\n\n" +
                "2. Si Windows pregunta por el cortafuegos, elige Sí. Entonces el teléfono en la misma Wi-Fi puede enviar texto y abrir programas.\n\n" +
                "3. Si Windows muestra Más información, elige Ejecutar de todas formas.\n\n" +
                "4. Salir detiene Tippdeck. Lo abres de nuevo en el menú Inicio, en Programas. En el siguiente inicio de sesión arranca solo.\n\n" +
                "5. En la app toca Conectar, elige este ordenador e introduce el código.",
                "Tippdeck ya está en el menú Inicio, en Programas. Iniciar lo abre. El icono está junto al reloj. Después de salir, ábrelo de nuevo allí." } },
            { "fr", new[] { "Installer Tippdeck", "Installer", "Démarrer",
                "Tippdeck est placé dans le menu Démarrer, sous Programmes, et démarre avec Windows.\n\n" +
                "Pour le faire tourner :\n\n" +
                "1. L’icône est près de l’horloge, souvent parmi les icônes masquées. Le code est dans ce menu.\n\n" +
                "2. Si Windows demande le pare-feu, choisis Oui. Le téléphone sur le même Wi-Fi peut alors envoyer du texte et ouvrir des programmes.\n\n" +
                "3. Si Windows affiche Informations complémentaires, choisis Exécuter quand même.\n\n" +
                "4. Quitter arrête Tippdeck. Tu le rouvres dans le menu Démarrer, sous Programmes. Il démarre seul à la prochaine ouverture de session.\n\n" +
                "5. Dans l’app, touche Connexion, choisis cet ordinateur et saisis le code.",
                "Tippdeck est maintenant dans le menu Démarrer, sous Programmes. Démarrer l’ouvre. L’icône est près de l’horloge. Après avoir quitté, tu le rouvres là." } },
            { "ar", new[] { "تثبيت Tippdeck", "تثبيت", "تشغيل",
                "يوضع Tippdeck في قائمة ابدأ ضمن البرامج ويبدأ مع ويندوز.\n\n" +
                "هكذا يعمل:\n\n" +
                "1. الأيقونة بجانب الساعة، غالبًا بين الأيقونات المخفية. رمز الاقتران في هذه القائمة.\n\n" +
                "2. إذا سأل ويندوز عن جدار الحماية فاختر نعم. عندها يستطيع الهاتف على الشبكة نفسها إرسال النص وفتح البرامج.\n\n" +
                "3. إذا ظهر مزيد من المعلومات فاختر تشغيل على أي حال.\n\n" +
                "4. الإنهاء يوقف Tippdeck. تفتحه من جديد من قائمة ابدأ ضمن البرامج. يبدأ وحده عند تسجيل الدخول التالي.\n\n" +
                "5. في التطبيق اضغط اتصال، اختر هذا الحاسوب وأدخل الرمز.",
                "Tippdeck الآن في قائمة ابدأ ضمن البرامج. التشغيل يفتحه. الأيقونة بجانب الساعة. بعد الإنهاء تفتحه من هناك." } },
            { "bn", new[] { "Tippdeck ইনস্টল", "ইনস্টল", "চালু",
                "Tippdeck স্টার্ট মেনুতে প্রোগ্রামের নিচে বসে এবং Windows-এর সাথে চালু হয়।\n\n" +
                "কীভাবে চলবে:\n\n" +
                "1. আইকন ঘড়ির পাশে, প্রায়ই লুকানো আইকনে। কোড সেই মেনুতে।\n\n" +
                "2. Windows ফায়ারওয়াল জিজ্ঞাসা করলে হ্যাঁ বাছুন। একই ওয়াই-ফাইয়ের ফোন তখন লেখা পাঠাতে ও প্রোগ্রাম খুলতে পারে।\n\n" +
                "3. Windows আরও তথ্য দেখালে সেখানে তবু চালান বাছুন।\n\n" +
                "4. বন্ধ করলে Tippdeck থামে। স্টার্ট মেনুর প্রোগ্রাম থেকে আবার খুলুন। পরের সাইন-ইনে নিজে চালু হয়।\n\n" +
                "5. অ্যাপে সংযোগে ট্যাপ করে এই কম্পিউটার বেছে কোড দিন।",
                "Tippdeck এখন স্টার্ট মেনুতে প্রোগ্রামের নিচে। চালু সেটি খোলে। আইকন ঘড়ির পাশে। বন্ধ করার পর সেখান থেকে আবার খুলুন।" } },
            { "pt-BR", new[] { "Instalar Tippdeck", "Instalar", "Iniciar",
                "O Tippdeck fica no menu Iniciar, em Programas, e inicia com o Windows.\n\n" +
                "Como colocá-lo em funcionamento:\n\n" +
                "1. O ícone fica ao lado do relógio, muitas vezes entre os ícones ocultos. O código está nesse menu.\n\n" +
                "2. Se o Windows perguntar pelo firewall, escolha Sim. Então o telefone na mesma rede pode enviar texto e abrir programas.\n\n" +
                "3. Se o Windows mostrar Mais informações, escolha Executar mesmo assim.\n\n" +
                "4. Sair interrompe o Tippdeck. Abra de novo no menu Iniciar, em Programas. Ele inicia sozinho no próximo login.\n\n" +
                "5. No app toque em Conectar, escolha este computador e digite o código.",
                "O Tippdeck está no menu Iniciar, em Programas. Iniciar abre o programa. O ícone fica ao lado do relógio. Depois de sair, abra de novo ali." } },
            { "ru", new[] { "Установить Tippdeck", "Установить", "Запустить",
                "Tippdeck помещается в меню «Пуск» в раздел «Программы» и запускается вместе с Windows.\n\n" +
                "Как это работает:\n\n" +
                "1. Значок рядом с часами, часто среди скрытых. Код сопряжения в этом меню.\n\n" +
                "2. Если Windows спросит о брандмауэре, выберите Да. Тогда телефон в той же сети может отправлять текст и открывать программы.\n\n" +
                "3. Если Windows покажет «Подробнее», выберите «Всё равно выполнить».\n\n" +
                "4. Выход останавливает Tippdeck. Снова откройте его в меню «Пуск», в «Программах». При следующем входе он запустится сам.\n\n" +
                "5. В приложении нажмите «Подключить», выберите этот компьютер и введите код.",
                "Tippdeck теперь в меню «Пуск», в «Программах». «Запустить» открывает его. Значок рядом с часами. После выхода откройте его снова там." } },
            { "ur", new[] { "Tippdeck انسٹال کریں", "انسٹال", "شروع",
                "Tippdeck سٹارٹ مینو میں پروگرام کے نیچے آتا ہے اور Windows کے ساتھ چلتا ہے۔\n\n" +
                "یوں چلتا ہے:\n\n" +
                "1. نشان گھڑی کے پاس ہوتا ہے، اکثر چھپے نشانوں میں۔ کوڈ اسی مینو میں ہے۔\n\n" +
                "2. Windows فائر وال پوچھے تو ہاں چنیں۔ پھر اسی وائی فائی پر فون متن بھیج سکتا ہے اور پروگرام کھول سکتا ہے۔\n\n" +
                "3. Windows مزید معلومات دکھائے تو وہاں پھر بھی چلائیں چنیں۔\n\n" +
                "4. ختم کرنے پر Tippdeck رک جاتا ہے۔ سٹارٹ مینو میں پروگرام سے دوبارہ کھولیں۔ اگلے سائن ان پر خود چلتا ہے۔\n\n" +
                "5. ایپ میں جوڑیں دبائیں، یہ کمپیوٹر چنیں اور کوڈ لکھیں۔",
                "Tippdeck اب سٹارٹ مینو میں پروگرام کے نیچے ہے۔ شروع اسے کھولتا ہے۔ نشان گھڑی کے پاس ہے۔ ختم کرنے کے بعد وہیں سے دوبارہ کھولیں۔" } },
            { "id", new[] { "Pasang Tippdeck", "Pasang", "Mulai",
                "Tippdeck diletakkan di menu Mulai pada Program dan mulai bersama Windows.\n\n" +
                "Cara menjalankannya:\n\n" +
                "1. Ikon ada di samping jam, sering di antara ikon tersembunyi. Kode ada di menu itu.\n\n" +
                "2. Jika Windows bertanya tentang firewall, pilih Ya. Ponsel di jaringan yang sama lalu dapat mengirim teks dan membuka program.\n\n" +
                "3. Jika Windows menampilkan Info selengkapnya, pilih Tetap jalankan.\n\n" +
                "4. Keluar menghentikan Tippdeck. Buka lagi dari menu Mulai pada Program. Ia mulai sendiri pada masuk berikutnya.\n\n" +
                "5. Di aplikasi ketuk Hubungkan, pilih komputer ini, dan masukkan kode.",
                "Tippdeck sekarang ada di menu Mulai pada Program. Mulai membukanya. Ikon ada di samping jam. Setelah keluar, buka lagi dari sana." } },
            { "ja", new[] { "Tippdeck をインストール", "インストール", "起動",
                "Tippdeck はスタートメニューの「プログラム」に入り、Windows と一緒に起動します。\n\n" +
                "動かし方:\n\n" +
                "1. アイコンは時計のそば、隠れているアイコンの中にあることが多いです。ペアコードはそのメニューにあります。\n\n" +
                "2. ファイアウォールを聞かれたら「はい」を選びます。同じ無線 LAN のスマホが文字を送り、プログラムを開けます。\n\n" +
                "3. 「詳細情報」と出たら、そこで「実行」を選びます。\n\n" +
                "4. 終了すると Tippdeck は止まります。スタートメニューの「プログラム」から開き直します。次のサインインで自分から起動します。\n\n" +
                "5. アプリで「接続」をタップし、このパソコンを選んでコードを入力します。",
                "Tippdeck はスタートメニューの「プログラム」に入りました。「起動」で開きます。アイコンは時計のそばです。終了したあとはそこから開き直します。" } },
        };

    /// <summary>
    /// Guide table for the Bluetooth variant, with the same 13 language keys as Wlan and the same
    /// five slots in the same order. Its guide has four steps instead of five: it has no firewall
    /// step, and step 1 adds that phone and computer must be near each other without sharing Wi-Fi.
    /// A language added to only one table is matched for that variant alone and falls back to
    /// English in the other.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string[]> Bt =
        new System.Collections.Generic.Dictionary<string, string[]>
        {
            { "de", new[] { "Tippdeck Bluetooth installieren", "Installieren", "Starten",
                "Tippdeck Bluetooth wird im Startmenü unter Programme abgelegt und startet mit Windows.\n\n" +
                "So läuft es:\n\n" +
                "1. Das Symbol sitzt neben der Uhr, oft bei den ausgeblendeten Symbolen. Den Koppelcode liest du in diesem Menü ab. Handy und Rechner müssen nah beieinander sein. " +
                "Ein gemeinsames WLAN ist nicht nötig.\n\n" +
                "2. Falls Windows „Weitere Informationen“ zeigt, wähle dort „Trotzdem ausführen“.\n\n" +
                "3. Beenden stoppt das Programm. Du startest es wieder über das Startmenü unter Programme. Nach der nächsten Anmeldung startet es von selbst.\n\n" +
                "4. In der App oben auf Verbinden tippen, diesen Rechner wählen und den Koppelcode eintragen.",
                "Tippdeck Bluetooth liegt jetzt im Startmenü unter Programme. Mit Starten öffnest du es. Das Symbol sitzt neben der Uhr. Nach Beenden startest du es dort wieder." } },
            { "en", new[] { "Install Tippdeck Bluetooth", "Install", "Start",
                "Tippdeck Bluetooth is placed in the Start menu under Programs and starts with Windows.\n\n" +
                "How to run it:\n\n" +
                "1. The icon sits by the clock, often among the hidden icons. The pairing code is in that menu. The phone and the computer need to be near each other. They do not need the same Wi-Fi.\n\n" +
                "2. If Windows shows More info, choose Run anyway there.\n\n" +
                "3. Quit stops the program. Start it again from the Start menu under Programs. It starts on its own at the next sign-in.\n\n" +
                "4. In the app tap Connect, choose this computer, and enter the pairing code.",
                "Tippdeck Bluetooth is now in the Start menu under Programs. Start opens it. The icon sits by the clock. After you quit, start it again from there." } },
            { "zh-Hans", new[] { "安装 Tippdeck Bluetooth", "安装", "启动",
                "Tippdeck Bluetooth 会放进开始菜单的“程序”里，并随 Windows 启动。\n\n" +
                "使用方法：\n\n" +
                "1. 图标在时钟旁边，常常在隐藏图标里。配对码在这个菜单里。手机和电脑需要靠近，不必在同一个无线网。\n\n" +
                "2. 如果 Windows 显示“更多信息”，在那里选“仍要运行”。\n\n" +
                "3. 退出会停止程序。从开始菜单的“程序”里再次打开。下次登录时它会自己启动。\n\n" +
                "4. 在应用里点“连接”，选择这台电脑，输入配对码。",
                "Tippdeck Bluetooth 现在在开始菜单的“程序”里。点“启动”打开它。图标在时钟旁边。退出后从那里再次打开。" } },
            { "hi", new[] { "Tippdeck Bluetooth इंस्टॉल करें", "इंस्टॉल करें", "शुरू करें",
                "Tippdeck Bluetooth स्टार्ट मेनू में प्रोग्राम के नीचे आता है और Windows के साथ शुरू होता है।\n\n" +
                "इसे कैसे चलाएँ:\n\n" +
                "1. चिह्न घड़ी के पास होता है, अक्सर छिपे चिह्नों में। जोड़ कोड उसी मेनू में है। फ़ोन और कंप्यूटर पास हों। एक ही वाई-फ़ाई ज़रूरी नहीं।\n\n" +
                "2. Windows और जानकारी दिखाए तो वहाँ फिर भी चलाएँ चुनें।\n\n" +
                "3. समाप्त करने पर प्रोग्राम रुकता है। स्टार्ट मेनू में प्रोग्राम से फिर खोलें। अगली साइन-इन पर यह अपने आप शुरू होता है।\n\n" +
                "4. ऐप में जोड़ें पर टैप करें, यह कंप्यूटर चुनें और जोड़ कोड डालें।",
                "Tippdeck Bluetooth अब स्टार्ट मेनू में प्रोग्राम के नीचे है। शुरू करें उसे खोलता है। चिह्न घड़ी के पास है। समाप्त करने के बाद उसे वहीं से फिर खोलें।" } },
            { "es", new[] { "Instalar Tippdeck Bluetooth", "Instalar", "Iniciar",
                "Tippdeck Bluetooth se coloca en el menú Inicio, en Programas, y arranca con Windows.\n\n" +
                "Así se pone en marcha:\n\n" +
                "1. El icono está junto al reloj, a menudo entre los iconos ocultos. El código está en ese menú. El teléfono y el ordenador deben estar cerca. No hace falta la misma Wi-Fi.\n\n" +
                "2. Si Windows muestra Más información, elige Ejecutar de todas formas.\n\n" +
                "3. Salir detiene el programa. Lo abres de nuevo en el menú Inicio, en Programas. En el siguiente inicio de sesión arranca solo.\n\n" +
                "4. En la app toca Conectar, elige este ordenador e introduce el código.",
                "Tippdeck Bluetooth ya está en el menú Inicio, en Programas. Iniciar lo abre. El icono está junto al reloj. Después de salir, ábrelo de nuevo allí." } },
            { "fr", new[] { "Installer Tippdeck Bluetooth", "Installer", "Démarrer",
                "Tippdeck Bluetooth est placé dans le menu Démarrer, sous Programmes, et démarre avec Windows.\n\n" +
                "Pour le faire tourner :\n\n" +
                "1. L’icône est près de l’horloge, souvent parmi les icônes masquées. Le code est dans ce menu. Le téléphone et l’ordinateur doivent être proches. Le même Wi-Fi n’est pas nécessaire.\n\n" +
                "2. Si Windows affiche Informations complémentaires, choisis Exécuter quand même.\n\n" +
                "3. Quitter arrête le programme. Tu le rouvres dans le menu Démarrer, sous Programmes. Il démarre seul à la prochaine ouverture de session.\n\n" +
                "4. Dans l’app, touche Connexion, choisis cet ordinateur et saisis le code.",
                "Tippdeck Bluetooth est maintenant dans le menu Démarrer, sous Programmes. Démarrer l’ouvre. L’icône est près de l’horloge. Après avoir quitté, tu le rouvres là." } },
            { "ar", new[] { "تثبيت Tippdeck Bluetooth", "تثبيت", "تشغيل",
                "يوضع Tippdeck Bluetooth في قائمة ابدأ ضمن البرامج ويبدأ مع ويندوز.\n\n" +
                "هكذا يعمل:\n\n" +
                "1. الأيقونة بجانب الساعة، غالبًا بين الأيقونات المخفية. رمز الاقتران في هذه القائمة. الهاتف والحاسوب قريبان. لا يلزم نفس الشبكة.\n\n" +
                "2. إذا ظهر مزيد من المعلومات فاختر تشغيل على أي حال.\n\n" +
                "3. الإنهاء يوقف البرنامج. تفتحه من جديد من قائمة ابدأ ضمن البرامج. يبدأ وحده عند تسجيل الدخول التالي.\n\n" +
                "4. في التطبيق اضغط اتصال، اختر هذا الحاسوب وأدخل الرمز.",
                "Tippdeck Bluetooth الآن في قائمة ابدأ ضمن البرامج. التشغيل يفتحه. الأيقونة بجانب الساعة. بعد الإنهاء تفتحه من هناك." } },
            { "bn", new[] { "Tippdeck Bluetooth ইনস্টল", "ইনস্টল", "চালু",
                "Tippdeck Bluetooth স্টার্ট মেনুতে প্রোগ্রামের নিচে বসে এবং Windows-এর সাথে চালু হয়।\n\n" +
                "কীভাবে চলবে:\n\n" +
                "1. আইকন ঘড়ির পাশে, প্রায়ই লুকানো আইকনে। কোড সেই মেনুতে। ফোন ও কম্পিউটার কাছে থাকবে। একই ওয়াই-ফাই লাগে না।\n\n" +
                "2. Windows আরও তথ্য দেখালে সেখানে তবু চালান বাছুন।\n\n" +
                "3. বন্ধ করলে প্রোগ্রাম থামে। স্টার্ট মেনুর প্রোগ্রাম থেকে আবার খুলুন। পরের সাইন-ইনে নিজে চালু হয়।\n\n" +
                "4. অ্যাপে সংযোগে ট্যাপ করে এই কম্পিউটার বেছে কোড দিন।",
                "Tippdeck Bluetooth এখন স্টার্ট মেনুতে প্রোগ্রামের নিচে। চালু সেটি খোলে। আইকন ঘড়ির পাশে। বন্ধ করার পর সেখান থেকে আবার খুলুন।" } },
            { "pt-BR", new[] { "Instalar Tippdeck Bluetooth", "Instalar", "Iniciar",
                "O Tippdeck Bluetooth fica no menu Iniciar, em Programas, e inicia com o Windows.\n\n" +
                "Como colocá-lo em funcionamento:\n\n" +
                "1. O ícone fica ao lado do relógio, muitas vezes entre os ícones ocultos. O código está nesse menu. O telefone e o computador precisam estar perto. A mesma rede não é necessária.\n\n" +
                "2. Se o Windows mostrar Mais informações, escolha Executar mesmo assim.\n\n" +
                "3. Sair interrompe o programa. Abra de novo no menu Iniciar, em Programas. Ele inicia sozinho no próximo login.\n\n" +
                "4. No app toque em Conectar, escolha este computador e digite o código.",
                "O Tippdeck Bluetooth está no menu Iniciar, em Programas. Iniciar abre o programa. O ícone fica ao lado do relógio. Depois de sair, abra de novo ali." } },
            { "ru", new[] { "Установить Tippdeck Bluetooth", "Установить", "Запустить",
                "Tippdeck Bluetooth помещается в меню «Пуск» в раздел «Программы» и запускается вместе с Windows.\n\n" +
                "Как это работает:\n\n" +
                "1. Значок рядом с часами, часто среди скрытых. Код сопряжения в этом меню. Телефон и компьютер должны быть рядом. Общая сеть не нужна.\n\n" +
                "2. Если Windows покажет «Подробнее», выберите «Всё равно выполнить».\n\n" +
                "3. Выход останавливает программу. Снова откройте её в меню «Пуск», в «Программах». При следующем входе она запустится сама.\n\n" +
                "4. В приложении нажмите «Подключить», выберите этот компьютер и введите код.",
                "Tippdeck Bluetooth теперь в меню «Пуск», в «Программах». «Запустить» открывает его. Значок рядом с часами. После выхода откройте его снова там." } },
            { "ur", new[] { "Tippdeck Bluetooth انسٹال کریں", "انسٹال", "شروع",
                "Tippdeck Bluetooth سٹارٹ مینو میں پروگرام کے نیچے آتا ہے اور Windows کے ساتھ چلتا ہے۔\n\n" +
                "یوں چلتا ہے:\n\n" +
                "1. نشان گھڑی کے پاس ہوتا ہے، اکثر چھپے نشانوں میں۔ کوڈ اسی مینو میں ہے۔ فون اور کمپیوٹر قریب ہوں۔ ایک ہی وائی فائی ضروری نہیں۔\n\n" +
                "2. Windows مزید معلومات دکھائے تو وہاں پھر بھی چلائیں چنیں۔\n\n" +
                "3. ختم کرنے پر پروگرام رک جاتا ہے۔ سٹارٹ مینو میں پروگرام سے دوبارہ کھولیں۔ اگلے سائن ان پر خود چلتا ہے۔\n\n" +
                "4. ایپ میں جوڑیں دبائیں، یہ کمپیوٹر چنیں اور کوڈ لکھیں۔",
                "Tippdeck Bluetooth اب سٹارٹ مینو میں پروگرام کے نیچے ہے۔ شروع اسے کھولتا ہے۔ نشان گھڑی کے پاس ہے۔ ختم کرنے کے بعد وہیں سے دوبارہ کھولیں۔" } },
            { "id", new[] { "Pasang Tippdeck Bluetooth", "Pasang", "Mulai",
                "Tippdeck Bluetooth diletakkan di menu Mulai pada Program dan mulai bersama Windows.\n\n" +
                "Cara menjalankannya:\n\n" +
                "1. Ikon ada di samping jam, sering di antara ikon tersembunyi. Kode ada di menu itu. Ponsel dan komputer perlu berdekatan. Jaringan yang sama tidak diperlukan.\n\n" +
                "2. Jika Windows menampilkan Info selengkapnya, pilih Tetap jalankan.\n\n" +
                "3. Keluar menghentikan program. Buka lagi dari menu Mulai pada Program. Ia mulai sendiri pada masuk berikutnya.\n\n" +
                "4. Di aplikasi ketuk Hubungkan, pilih komputer ini, dan masukkan kode.",
                "Tippdeck Bluetooth sekarang ada di menu Mulai pada Program. Mulai membukanya. Ikon ada di samping jam. Setelah keluar, buka lagi dari sana." } },
            { "ja", new[] { "Tippdeck Bluetooth をインストール", "インストール", "起動",
                "Tippdeck Bluetooth はスタートメニューの「プログラム」に入り、Windows と一緒に起動します。\n\n" +
                "動かし方:\n\n" +
                "1. アイコンは時計のそば、隠れているアイコンの中にあることが多いです。ペアコードはそのメニューにあります。スマホとパソコンは近くにあればよく、同じ無線 LAN は不要です。\n\n" +
                "2. 「詳細情報」と出たら、そこで「実行」を選びます。\n\n" +
                "3. 終了するとプログラムは止まります。スタートメニューの「プログラム」から開き直します。次のサインインで自分から起動します。\n\n" +
                "4. アプリで「接続」をタップし、このパソコンを選んでコードを入力します。",
                "Tippdeck Bluetooth はスタートメニューの「プログラム」に入りました。「起動」で開きます。アイコンは時計のそばです。終了したあとはそこから開き直します。" } },
        };

    // [title, button, start, note, done]
    public static string[] Row(bool bluetooth, string lang)
    {
        // A true flag selects the Bluetooth table; there is no mixing of rows between the two
        // tables.
        var table = bluetooth ? Bt : Wlan;
        string[] row;
        // The dictionaries use the default string comparer, so a key must match exactly, including
        // case. For example, "pt-BR" finds its own row, while "it", "EN" or "en-US" are not keys
        // and fall through to the English row.
        if (table.TryGetValue(lang, out row)) return row;
        // Fallback for any language code not in the table. The array returned here and above is
        // the instance stored in the dictionary, so a caller that wrote into it would change the
        // text every later call gets; SetupForm only reads from it.
        if (table.TryGetValue("en", out row)) return row;
        // Reached only when a table has no "en" entry, and the indexer throws KeyNotFoundException
        // if "de" is missing too. Both tables shown hold both keys, so with them this line does
        // not run.
        return table["de"];
    }
}

/// <summary>
/// The install window. It holds no install logic of its own and delegates installing, locating and
/// naming the executable to Program, always with the same bluetooth flag.
/// </summary>
internal sealed class SetupForm : Form
{
    /// <summary>
    /// Kept so that the variant that gets installed is the same one whose install folder and
    /// executable are launched afterwards.
    /// </summary>
    private readonly bool bluetooth;
    /// <summary>
    /// Five strings used by index: 0 is the title, 1 the install caption, 2 the start caption, 3
    /// the guide shown first, 4 the text shown after a successful install.
    /// </summary>
    private readonly string[] row;
    /// <summary>
    /// Holds row[3] until the install succeeds, then row[4].
    /// </summary>
    private readonly Label body;
    /// <summary>
    /// The single action button. Its caption and enabled state track the phase field.
    /// </summary>
    private readonly Button button;
    /// <summary>
    /// Set from 0 to 1 only after Program.Install returns without throwing. Nothing sets it back,
    /// so once the install has succeeded every further click launches the program.
    /// </summary>
    private int phase;                 // 0 install, 1 start

    /// <summary>
    /// Builds every control up front; nothing is installed or launched until the button is clicked.
    /// </summary>
    public SetupForm(bool bluetooth)
    {
        this.bluetooth = bluetooth;
        // The language is looked up once here. The chosen row then serves the whole lifetime of
        // the window, including the error box caption and the texts swapped in after the install.
        row = Guides.Row(bluetooth, Program.Lang());
        // The title row[0] also becomes the caption of the message box shown when the install
        // throws.
        Text = row[0];
        // The window cannot be resized, maximized or minimized because every control below sits at
        // a fixed pixel position that was worked out for the client size of 560 by 540.
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // Layout against this size: the panel spans x 20 to 540 and y 12 to 480, and the button
        // spans x 390 to 540 and y 492 to 524. That leaves 20 pixels to the left and right and 16
        // below the button.
        ClientSize = new Size(560, 540);
        Font = new Font("Segoe UI", 14F);
        BackColor = SystemColors.Window;
        // Arabic and Urdu get right-to-left text. Only RightToLeft is set, not RightToLeftLayout,
        // so the panel and the button keep the absolute positions given below rather than being
        // mirrored.
        if (Program.Lang() == "ar" || Program.Lang() == "ur")
            RightToLeft = RightToLeft.Yes;
        // The panel scrolls when the guide is longer than it.
        var panel = new Panel { Location = new Point(20, 12), Size = new Size(520, 468),
                                AutoScroll = true, BackColor = SystemColors.Window };
        // AutoSize together with a maximum width of 500 and a maximum height of 0 makes the label
        // wrap at 500 pixels and grow downward without limit. When its height passes the panel's
        // 468 pixels, the panel's AutoScroll adds a scrollbar. UseMnemonic is off, so any
        // ampersand in the guide text is shown as-is and is not treated as an access-key marker.
        body = new Label { AutoSize = true,
                           MaximumSize = new Size(500, 0), Location = new Point(4, 8), Text = row[3],
                           Font = new Font("Segoe UI", 14F), BackColor = SystemColors.Window,
                           UseMnemonic = false };
        // The label goes into the panel rather than straight onto the form, so that the long guide
        // scrolls inside the panel while the button stays fixed below it.
        panel.Controls.Add(body);
        // Placed so that its right edge at 540 lines up with the panel's right edge, 12 pixels
        // below the panel's bottom at 480.
        button = new Button { Text = row[1], Size = new Size(150, 32),
                              Location = new Point(390, 492) };
        // One handler serves both phases; OnButton decides what a click means from the phase
        // field.
        button.Click += OnButton;
        Controls.Add(panel);
        Controls.Add(button);
        // Pressing Enter clicks the button in either phase. Pressing it twice therefore installs
        // and then launches and closes the window.
        AcceptButton = button;
    }

    /// <summary>
    /// Runs the step that matches the current phase. In phase 0 it installs and advances to phase 1
    /// on success; in phase 1 it launches the installed program and closes the window.
    /// </summary>
    private void OnButton(object sender, EventArgs e)
    {
        // The launch branch is reached only after a successful install, because phase becomes 1
        // nowhere else.
        if (phase == 1)
        {
            // The executable's full path is the install folder joined with the executable name,
            // both asked of Program for the same variant. Any exception from building the path or
            // starting the process is caught and ignored.
            try { Process.Start(Path.Combine(Program.InstallDir(bluetooth), Program.ExeName(bluetooth))); }
            catch { }
            // The window closes whether or not the launch worked.
            Close();
            return;
        }
        // The button is disabled for as long as the install runs, and it is turned back on in both
        // the failure path and the success path.
        button.Enabled = false;
        // On failure, the exception's message is shown under the window title and the button is
        // re-enabled. The method then returns with phase still 0 and the guide unchanged, so the
        // next click runs the install again.
        try { Program.Install(bluetooth); }
        catch (Exception err) { MessageBox.Show(err.Message, row[0]); button.Enabled = true; return; }
        // Reached only if Install did not throw; the guide is replaced by the text telling where
        // the program now lives.
        body.Text = row[4];
        // The button now offers to start the program, matching the phase that is set two lines
        // below.
        button.Text = row[2];
        button.Enabled = true;
        // Set last, after the text has been swapped, so the launch branch only ever runs once the
        // window shows the done text.
        phase = 1;
    }
}
