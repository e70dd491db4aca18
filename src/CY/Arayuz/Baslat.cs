/*
 * Program start-up. Calistir lets the sector register its behaviours, opens the sector's database
 * file under the local application data folder, and runs all WPF work on a separate STA thread
 * whose exit code it returns. In window mode, Pencereler shows the setup dialog for a new
 * database, then the login dialog, then AnaPencere, and returns 1 if either dialog is not
 * completed. In screenshot mode, Ekran loads demo data into an empty database and renders each
 * page scenario to a PNG file without showing any window.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CY.Veri;

namespace CY.Arayuz;

public static class Baslat
{
    /// <summary>Veritabanını açar, davranışları kaydeder; pencereleri (ya da --ekran ile ekran görüntülerini) ayrı bir STA iş parçacığında çalıştırır.</summary>
    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        var d = new Davranis();
        sektor.Davranislar(d);
        var klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SeffafKoop");
        Directory.CreateDirectory(klasor);
        var app = new Uygulama(Path.Combine(klasor, sektor.Marka.AsciiAd + ".db"), Sema.Varsayilan(), d);
        // Screenshot mode applies only when "--ekran" is followed by a folder argument. A trailing
        // "--ekran" with nothing after it falls through to the normal windows.
        var i = Array.IndexOf(args, "--ekran");
        // sonuc is written by the UI thread; Join guarantees that write has finished before it is
        // returned.
        var sonuc = 1;
        var isParcacigi = new Thread(() => sonuc = i >= 0 && i + 1 < args.Length ? Ekran(sektor, app, args[i + 1]) : Pencereler(sektor, app));
        // WPF windows require an STA thread, and Join blocks the caller until the interface has
        // exited.
        isParcacigi.SetApartmentState(ApartmentState.STA);
        isParcacigi.Start();
        isParcacigi.Join();
        return sonuc;
    }

    private static Application YeniUygulama()
    {
        // Explicit shutdown keeps the application alive while the setup and login dialogs open and
        // close. Pencereler switches to OnMainWindowClose once the main window exists.
        var u = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        u.Resources.MergedDictionaries.Add(Tema.Kaynaklar());
        return u;
    }

    private static int Pencereler(ArayuzSektoru sektor, Uygulama app)
    {
        var u = YeniUygulama();
        // Assigned only in window mode, so exports made while rendering screenshots are written
        // but not opened.
        DisaAktar.Ac = yol => Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true });
        // Any unhandled exception on the UI thread is shown in a message box and marked handled,
        // so the window keeps running.
        u.DispatcherUnhandledException += (_, e) =>
        {
            MessageBox.Show(e.Exception.Message, sektor.Marka.Ad, MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        };
        if (app.KurulumGerekli && !Kurulum(sektor, app)) return 1;
        if (!Giris(sektor, app)) return 1;
        var ana = new AnaPencere(sektor, app);
        u.MainWindow = ana;
        u.ShutdownMode = ShutdownMode.OnMainWindowClose;
        // Run blocks until the main window closes and returns the application's exit code.
        return u.Run(ana);
    }

    /// <summary>Yeni veritabanı: firma adı ve yönetici, ya da demo verisi (demo da aynı yönetici hesabını açar).</summary>
    private static bool Kurulum(ArayuzSektoru sektor, Uygulama app)
    {
        var firma = Ui.Metin(sektor.FirmaEtiketi, null, sektor.FirmaOrnegi);
        var ad = Ui.Metin("Yönetici adı soyadı", null);
        var eposta = Ui.Metin("Yönetici e-postası", null);
        var parola = new PasswordBox();
        // Assigned further down; the button closures read w only when clicked, after the dialog
        // has been created.
        Window w = null!;
        // Both setup buttons create the same administrator account with the "yonetici" role.
        void Yonetici() => AnaPencere.KullaniciOlustur(app, ad.Deger, eposta.Deger, parola.Password, "yonetici");
        var tamam = Ui.Buton("Kurulumu tamamla", "ana", "onay", () =>
        {
            if (KayitIslemleri.Dene(app, () => app.Db.Islem(() =>
            {
                // Throwing inside the Dene call lets Dene report the message and keeps the dialog
                // open. The check runs before AyarYaz, so an empty name writes nothing.
                if (firma.Deger.Trim() == "") throw new Hata(sektor.FirmaEtiketi + " adı girilmelidir.");
                app.AyarYaz("firma_adi", firma.Deger.Trim());
                Yonetici();
            }))) w.DialogResult = true;
        });
        var demo = Ui.Buton("Demo verisiyle başla (" + sektor.DemoFirmaAdi + ")", "ikincil", "belge", () =>
        {
            // The demo path creates the administrator first and then runs the demo loader in the
            // same Islem call; when no loader is registered, only the account is created.
            if (KayitIslemleri.Dene(app, () => app.Db.Islem(() => { Yonetici(); app.Davranis.DemoYukleyici?.Invoke(app); })))
                w.DialogResult = true;
        });
        w = AnaPencere.Diyalog(sektor.Marka.Ad + " · Kurulum", 520, Ui.Dikey(12,
            Ui.Yazi(sektor.Marka.Ad, true, 22), Ui.Ipucu("İlk kurulum: kuruluşun adını ve yönetici hesabını girin."),
            firma, ad, eposta, AnaPencere.Etiketli("Yönetici parolası", parola), tamam,
            Ui.Ipucu("Demo: örnek veriler yüklenir; yukarıdaki yönetici hesabı da açılır."), demo));
        return w.ShowDialog() == true;
    }

    private static bool Giris(ArayuzSektoru sektor, Uygulama app)
    {
        var m = sektor.Marka;
        static TextBlock Beyaz(TextBlock t) { t.Foreground = Brushes.White; return t; }
        var sol = Ui.Dikey(12, Beyaz(Ui.Yazi(m.Ad, true, 28)), Beyaz(Ui.Yazi(m.Slogan, sar: true)), Beyaz(Ui.Yazi(sektor.GirisBasligi, true, 15, sar: true)));
        // Only the text after the last '|' is shown. "a|Metin" shows "Metin", and an item without
        // '|' is shown whole.
        foreach (var s in m.GirisMaddeleri) sol.Children.Add(Beyaz(Ui.Yazi("• " + s.Split('|')[^1], sar: true)));
        var eposta = Ui.Metin("E-posta", null);
        var parola = new PasswordBox();
        var hata = Ui.Yazi("", sar: true);
        hata.Foreground = Tema.Firca("kirmizi");
        Window w = null!;
        var giris = Ui.Buton("Giriş yap", "ana", "kullanici", () =>
        {
            // The e-mail is trimmed but the password is passed as typed. A failed attempt leaves
            // the dialog open with the error text.
            if (app.GirisYap(eposta.Deger.Trim(), parola.Password)) w.DialogResult = true;
            else hata.Text = "E-posta ya da parola hatalı.";
        });
        // IsDefault lets the Enter key trigger the login.
        giris.IsDefault = true;
        var kok = new DockPanel();
        var solKutu = new Border { Background = Tema.Firca(m.Renk), Padding = new Thickness(32), Width = 420, Child = sol };
        DockPanel.SetDock(solKutu, Dock.Left);
        kok.Children.Add(solKutu);
        kok.Children.Add(new Border
        {
            Padding = new Thickness(32), VerticalAlignment = VerticalAlignment.Center,
            Child = Ui.Dikey(12, Ui.Yazi(app.Ayar("firma_adi") ?? "", true, 18), eposta, AnaPencere.Etiketli("Parola", parola), giris, hata),
        });
        w = new Window { Title = m.Ad + " · Giriş", Width = 860, Height = 520, Content = kok, WindowStartupLocation = WindowStartupLocation.CenterScreen };
        return w.ShowDialog() == true;
    }

    /// <summary>--ekran: her senaryonun sayfasını 1280×900 PNG olarak yazar (oturum açmadan, yönetici kimliğiyle).</summary>
    private static int Ekran(ArayuzSektoru sektor, Uygulama app, string klasor)
    {
        // An empty database is filled with demo data directly, with no setup dialog and no
        // administrator account created.
        if (app.KurulumGerekli) app.Davranis.DemoYukleyici?.Invoke(app);
        // The Application is created for its merged theme resources, which the rendered elements
        // look up; it is never run.
        YeniUygulama();
        Directory.CreateDirectory(klasor);
        foreach (var s in sektor.EkranSenaryolari(app).Where(s => s.Hedef.StartsWith("s:")))
        {
            // Only "s:" targets reach here, and the rest of the target is the page name: "s:butce"
            // opens the page "butce".
            var ad = s.Hedef[2..];
            // There is no window to redraw, so the page's refresh callback does nothing.
            var b = new SayfaBaglami(AnaPencere.Parametreler(s.Parametreler), () => { });
            var kok = new Border
            {
                Background = Brushes.White,
                Child = AnaPencere.Gorunum(AnaPencere.Etiket(ad), AnaPencere.Guvenli(() => AnaPencere.SayfaBul(app, ad)(app, b))),
            };
            // The element is not hosted in a window, so layout must be run by hand at the image
            // size; without Measure and Arrange it would render empty.
            kok.Measure(new Size(1280, 900));
            kok.Arrange(new Rect(0, 0, 1280, 900));
            kok.UpdateLayout();
            // 96 DPI makes one pixel equal one device-independent unit, so the 1280×900 layout
            // fills the bitmap exactly.
            var resim = new RenderTargetBitmap(1280, 900, 96, 96, PixelFormats.Pbgra32);
            resim.Render(kok);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(resim));
            // File.Create overwrites an existing image with the same scenario name.
            using var dosya = File.Create(Path.Combine(klasor, s.Ad + ".png"));
            png.Save(dosya);
        }
        // Returns 0 even when a page failed to draw, because Guvenli renders such failures into
        // the image as a warning.
        return 0;
    }
}
