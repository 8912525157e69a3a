using System.Security.Cryptography;
using Android.App;
using Android.StandIn;
using Xunit;

// The device is one for the process, as Android's is: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenbeRa.Gourmet.Tests;

public class JobsTest
{
    /// <summary>
    /// The app names must match the launcher labels exactly, accents included, because
    /// Device.Launch looks them up as dictionary keys; Senha is the admin password that every
    /// helper types.
    /// </summary>
    private const string Cardapio = "Cardápio", Garcom = "Garçom", Senha = "1234";

    /// <summary>
    /// Each call builds a new Device, which also becomes Device.Current, so preferences, granted
    /// permissions, posts and toasts from an earlier test don't carry over.
    /// </summary>
    private static Device NewDevice() => new(typeof(MainActivity).Assembly);

    /// <summary>
    /// This is the host each app is expected to treat as its own: the link test shows that links on
    /// it open and links on any other host are blocked.
    /// </summary>
    private static string Origin(string app) => app == Cardapio ? "https://menu.example" : "https://sistema.example";

    /// <summary>
    /// This is the page each app is expected to show after a reload or a retry; the Cardápio
    /// address carries table "04" because Ready types "4" and the app pads it to two digits.
    /// </summary>
    private static string Home(string app) =>
        app == Cardapio ? "https://menu.example/Cardapio/index.html?modo=mesa&mesa=04" : "https://sistema.example/index.html";

    // The first use, as a person goes through it: the admin password and, on the Cardápio, table 4.
    private static Device Ready(string app)
    {
        // Type works only while a dialog is open, so each Type call here also proves that the
        // first-use dialog is showing. Fields 1 and 2 are the password and its confirmation, and
        // on the Cardápio a second dialog then asks for the table.
        var device = NewDevice();
        device.Launch(app);
        device.Type(1, Senha);
        device.Type(2, Senha);
        device.Click("Salvar");
        if (app == Cardapio)
        {
            device.Type(1, "4");
            device.Click("Salvar");
        }
        return device;
    }

    private static void TapCorner(Device device, int times)
    {
        // The point (1190, 10) lies 10 pixels in from the top-right corner of the 1200-pixel-wide
        // screen; Tap would throw at x = 1200 or beyond.
        for (var i = 0; i < times; i++) device.Tap(1190, 10);
    }

    private static void OpenAdmin(Device device)
    {
        // Five corner taps open the "Administrador" dialog, as the corner-tap test asserts; its
        // only field takes the password, and "Entrar" submits it.
        TapCorner(device, 5);
        device.Type(1, Senha);
        device.Click("Entrar");
    }

    /// <summary>
    /// Without any setup, the state line already shows the system bars hidden, the screen kept on
    /// and the microphone allowed. The app stays "not pinned" because pinning waits for the
    /// password, as the next test shows.
    /// </summary>
    [Fact]
    public void Garcom_opens_the_system_page_full_screen_and_asks_for_the_microphone()
    {
        var device = NewDevice();
        device.Launch(Garcom);
        var screen = device.Screen();
        // "microphone allowed" means Device.Granted holds RECORD_AUDIO, which Device.Grant adds
        // only when the manifest declares it.
        Assert.Contains("== Garçom == not pinned, system bars hidden, screen kept on, microphone allowed", screen);
        Assert.Contains("page: https://sistema.example/index.html", screen);
    }

    [Fact]
    public void First_use_checks_the_password_stores_only_its_hash_and_pins()
    {
        var device = NewDevice();
        device.Launch(Garcom);
        // Back goes to the open dialog rather than the activity, and because this dialog isn't
        // cancelable it stays open, as the next assert shows.
        device.Back();
        Assert.Contains("-- dialog: Definir senha do administrador (not cancelable) --", device.Screen());
        // "123" has three characters, one short of the minimum the error names; the check on
        // length comes before any comparison with field 2, which is still empty.
        device.Type(1, "123");
        device.Click("Salvar");
        Assert.Contains("! Use pelo menos 4 caracteres.", device.Screen());
        device.Type(1, Senha);
        device.Type(2, "4321");
        device.Click("Salvar");
        Assert.Contains("! As senhas não conferem.", device.Screen());
        // While either check fails the device stays unpinned.
        Assert.Equal(LockTaskMode.None, device.LockTaskModeState);

        device.Type(2, Senha);
        device.Click("Salvar");
        var stored = device.Preferences("garcom");
        // The expected hash is rebuilt here from the stored base64 salt: PBKDF2 with SHA-256,
        // 100,000 iterations and 32 bytes. Equal base64 strings prove that this derivation is the
        // one stored under exit_hash.
        var salt = Convert.FromBase64String((string)stored["exit_salt"]!);
        var hash = Rfc2898DeriveBytes.Pbkdf2(Senha, salt, 100_000, HashAlgorithmName.SHA256, 32);
        Assert.Equal(Convert.ToBase64String(hash), stored["exit_hash"]);
        // No stored value may be the plain password itself.
        Assert.DoesNotContain(stored.Values, value => value as string == Senha);
        Assert.Equal(LockTaskMode.Pinned, device.LockTaskModeState);
        Assert.DoesNotContain("-- dialog", device.Screen());
    }

    [Theory, InlineData(Garcom), InlineData(Cardapio)]
    public void Five_quick_corner_taps_ask_the_password_and_five_wrong_ones_lock_it(string app)
    {
        var device = Ready(app);
        // The 3.5-second wait splits the taps, so the first four don't add up with the next four,
        // and no dialog opens.
        TapCorner(device, 4);
        device.Wait(3.5);
        TapCorner(device, 4);
        // A tap at the top centre neither counts nor resets the count: one more corner tap
        // afterwards makes five and opens the dialog.
        device.Tap(600, 10);
        Assert.DoesNotContain("-- dialog", device.Screen());
        TapCorner(device, 1);
        Assert.Contains("-- dialog: Administrador --", device.Screen());

        // Four wrong passwords each get "Senha incorreta", and the fifth starts a 30-second
        // lockout. The clock isn't moved afterwards, so even the right password is refused while
        // the lockout lasts.
        for (var i = 0; i < 4; i++)
        {
            device.Type(1, "errada");
            device.Click("Entrar");
            Assert.Contains("! Senha incorreta.", device.Screen());
        }
        device.Type(1, "errada");
        device.Click("Entrar");
        Assert.Contains("! Aguarde 30 segundos.", device.Screen());
        device.Type(1, Senha);
        device.Click("Entrar");
        Assert.Contains("! Aguarde 30 segundos.", device.Screen());
    }

    [Theory, InlineData(Garcom), InlineData(Cardapio)]
    public void Admin_menu_reloads_turns_the_kiosk_off_and_on_and_leaves(string app)
    {
        var device = Ready(app);
        // The link first moves the page away from Home, so returning to Home after "Recarregar"
        // shows that the reload went to the home address.
        device.Link(Origin(app) + "/pedidos.html");
        OpenAdmin(device);
        device.Click("Recarregar");
        Assert.Contains($"page: {Home(app)}", device.Screen());

        OpenAdmin(device);
        device.Click("Desligar modo quiosque");
        // After "Desligar modo quiosque", a pause and resume must not pin the app again.
        device.Pause();
        device.Resume();
        Assert.Equal(LockTaskMode.None, device.LockTaskModeState);
        OpenAdmin(device);
        device.Click("Ligar modo quiosque");
        Assert.Equal(LockTaskMode.Pinned, device.LockTaskModeState);

        OpenAdmin(device);
        device.Click("Sair do app");
        // "Sair do app" unpins and ends the activity, so Device.Running is left empty.
        Assert.Equal(LockTaskMode.None, device.LockTaskModeState);
        Assert.Empty(device.Running);
    }

    /// <summary>
    /// Garçom keeps the whole address under home_url, while the Cardápio keeps only the scheme and
    /// host under dominio and builds its page from that, adding
    /// "/Cardapio/index.html?modo=mesa&amp;mesa=04".
    /// </summary>
    [Theory]
    [InlineData(Garcom, "garcom", "home_url", "https://novo.example/app/index.html", "https://novo.example/app/index.html")]
    [InlineData(Cardapio, "gourmet", "dominio", "https://novo.example", "https://novo.example/Cardapio/index.html?modo=mesa&mesa=04")]
    public void The_address_must_be_https_and_the_Cardapio_keeps_only_its_scheme_and_host(
        string app, string file, string key, string stored, string page)
    {
        var device = Ready(app);
        OpenAdmin(device);
        device.Click("Trocar endereço do sistema");
        // A plain http address is refused with an error on the field, and nothing is stored.
        device.Type(1, "http://novo.example/app/index.html");
        device.Click("Salvar");
        Assert.Contains("! Use um endereço https:// válido.", device.Screen());
        device.Type(1, "https://novo.example/app/index.html");
        device.Click("Salvar");
        Assert.Equal(stored, device.Preferences(file)[key]);
        Assert.Contains($"page: {page}", device.Screen());
        // The old origin is now a foreign host, so following a link on it is expected to leave a
        // toast; Device.Toast holds the last toast shown since the device was made.
        device.Link(Origin(app) + "/pedidos.html");
        Assert.NotNull(device.Toast);
    }

    [Fact]
    public void Cardapio_asks_the_password_then_the_table_then_opens_its_menu_pinned()
    {
        var device = NewDevice();
        device.Launch(Cardapio);
        // The Cardápio shows the first-use password dialog as soon as it launches.
        Assert.Contains("-- dialog: Definir senha do administrador (not cancelable) --", device.Screen());
        device.Type(1, Senha);
        device.Type(2, Senha);
        device.Click("Salvar");
        Assert.Contains("-- dialog: Mesa deste tablet (not cancelable) --", device.Screen());
        // Pausing and resuming while the table dialog is still open must not pin the app, because
        // pinning waits until both dialogs are done.
        device.Pause();
        device.Resume();
        Assert.Equal(LockTaskMode.None, device.LockTaskModeState);

        device.Type(1, "4");
        device.Click("Salvar");
        var screen = device.Screen();
        Assert.Contains("== Cardápio == pinned, system bars hidden, screen kept on, microphone allowed", screen);
        Assert.Contains($"page: {Home(Cardapio)}", screen);
    }

    [Fact]
    public void The_table_number_takes_digits_only_pads_one_and_can_be_changed_from_the_menu()
    {
        var device = NewDevice();
        device.Launch(Cardapio);
        device.Type(1, Senha);
        device.Type(2, Senha);
        device.Click("Salvar");
        // An empty table field and "4a" both get the same error, so only digits are taken.
        device.Click("Salvar");
        Assert.Contains("! Informe o número da mesa.", device.Screen());
        device.Type(1, "4a");
        device.Click("Salvar");
        Assert.Contains("! Informe o número da mesa.", device.Screen());
        // Back leaves the table dialog open, since it isn't cancelable: the next Type still finds
        // its field.
        device.Back();
        // " 7 " is trimmed to "7" and padded to "07" before it is stored.
        device.Type(1, " 7 ");
        device.Click("Salvar");
        Assert.Equal("07", device.Preferences("gourmet")["mesa"]);

        OpenAdmin(device);
        // The menu entry names the current table, so its label changes with the stored value.
        device.Click("Trocar número da mesa (hoje: 07)");
        // The change dialog shows the hint "Ex.: 04" and starts with the current value, 07.
        Assert.Contains("field 1 (Ex.: 04): 07", device.Screen());
        // This dialog is cancelable, unlike the first-use one, so Back closes it.
        device.Back();
        Assert.DoesNotContain("-- dialog", device.Screen());
        OpenAdmin(device);
        device.Click("Trocar número da mesa (hoje: 07)");
        device.Type(1, "12");
        device.Click("Salvar");
        // Saving 12 reloads the menu page with mesa=12.
        Assert.Contains("page: https://menu.example/Cardapio/index.html?modo=mesa&mesa=12", device.Screen());
    }

    [Theory, InlineData(Garcom, "Link bloqueado neste aparelho."), InlineData(Cardapio, "Link bloqueado neste tablet.")]
    public void Only_https_links_on_the_systems_host_open_and_no_plain_http_resource(string app, string blocked)
    {
        var device = Ready(app);
        var allowed = Origin(app) + "/pedidos.html";
        device.Link(allowed);
        // No toast after an allowed link also shows that Ready's setup left Device.Toast null.
        Assert.Null(device.Toast);
        device.Link("https://outro.example/pedidos.html");
        Assert.Equal(blocked, device.Toast);
        // The page still shows the https address after the http one is tried, so the plain http
        // link isn't loaded as it was given.
        device.Link(allowed.Replace("https:", "http:"));
        Assert.Contains($"page: {allowed}", device.Screen());
        device.Resource("http://cdn.example/app.js");
        Assert.Equal("http://cdn.example/app.js blocked as mixed content", device.PageRequest);
    }

    [Theory, InlineData(Garcom, "Sem conexão com o sistema.", "Verifique o Wi-Fi do aparelho."),
     InlineData(Cardapio, "Cardápio sem conexão.", "Verifique o Wi-Fi do tablet.")]
    public void Without_connection_the_error_panel_retries_by_itself_or_at_once(string app, string title, string reason)
    {
        var device = Ready(app);
        device.Link(Origin(app) + "/pedidos.html");
        device.Fail();
        var screen = device.Screen();
        Assert.Contains(title, screen);
        Assert.Contains(reason, screen);
        // The panel is still there at 9.9 seconds and gone at 10.0, so the automatic retry falls
        // due 10 seconds after the failure. It then goes to Home rather than back to the page that
        // failed.
        device.Wait(9.9);
        Assert.Contains(title, device.Screen());
        device.Wait(0.1);
        Assert.DoesNotContain(title, device.Screen());
        Assert.Contains($"page: {Home(app)}", device.Screen());

        device.Link(Origin(app) + "/pedidos.html");
        // An HTTP error shows the status code in the panel, and "Tentar agora" retries at once
        // with the same result as the timed retry.
        device.Http(503);
        Assert.Contains("O servidor respondeu com erro 503.", device.Screen());
        device.Click("Tentar agora");
        Assert.DoesNotContain(title, device.Screen());
        Assert.Contains($"page: {Home(app)}", device.Screen());
    }

    [Theory, InlineData(Garcom), InlineData(Cardapio)]
    public void Only_the_systems_own_origin_gets_the_microphone_and_nothing_else(string app)
    {
        var device = Ready(app);
        device.Mic(Origin(app));
        // The page asks for audio and video capture, but only audio is granted, and only to the
        // app's own origin; any other origin is denied.
        Assert.Equal($"{Origin(app)} asked for microphone and camera: granted android.webkit.resource.AUDIO_CAPTURE", device.PageRequest);
        device.Mic("https://outro.example");
        Assert.Equal("https://outro.example asked for microphone and camera: denied", device.PageRequest);
    }

    [Theory, InlineData(Garcom), InlineData(Cardapio)]
    public void Back_goes_back_in_the_page_but_not_on_the_error_panel(string app)
    {
        var device = Ready(app);
        var page = Origin(app) + "/pedidos.html";
        device.Link(page);
        device.Fail();
        // Back on the error panel doesn't move the page history: the address stays on the page
        // that failed.
        device.Back();
        Assert.Contains($"page: {page}", device.Screen());
        // After the retry the history holds Home, the page, Home and then the page again, so one
        // Back lands on Home.
        device.Click("Tentar agora");
        device.Link(page);
        device.Back();
        Assert.Contains($"page: {Home(app)}", device.Screen());
    }

    [Theory, InlineData(Garcom), InlineData(Cardapio)]
    public void Recreate_keeps_the_page_and_opening_again_pins_again(string app)
    {
        var device = Ready(app);
        var page = Origin(app) + "/pedidos.html";
        device.Link(page);
        // The new activity instance keeps both the page and its history, since Back afterwards
        // reaches Home.
        device.Recreate();
        Assert.Contains($"page: {page}", device.Screen());
        device.Back();
        Assert.Contains($"page: {Home(app)}", device.Screen());

        OpenAdmin(device);
        device.Click("Sair do app");
        device.Launch(app);
        // Launching again after "Sair do app" pins again straight away, without asking for the
        // password a second time, and opens Home.
        Assert.Equal(LockTaskMode.Pinned, device.LockTaskModeState);
        Assert.Contains($"page: {Home(app)}", device.Screen());
    }

    [Fact]
    public void A_boot_opens_both_apps()
    {
        var device = Ready(Garcom);
        device.Boot();
        // Boot starts both apps even though only Garçom was set up on this device. Order() sorts
        // the labels, so the check doesn't depend on the order in which the apps started.
        Assert.Equal([Cardapio, Garcom], device.Running.Order());
        // Launch finds Garçom already running and brings it back pinned, on its home page.
        device.Launch(Garcom);
        Assert.Equal(LockTaskMode.Pinned, device.LockTaskModeState);
        Assert.Contains("page: https://sistema.example/index.html", device.Screen());
    }
}
