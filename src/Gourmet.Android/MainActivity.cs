/*
 * Runs a full-screen kiosk that shows one web menu for the table number saved on the tablet. All
 * state is kept in the "gourmet" preferences, which every step reads. On first start, setup runs
 * in order: admin password, then table number, then loading the home URL and pinning the app to
 * the screen. Five quick taps in the top-right corner open a password prompt, then an admin menu
 * that can reload, change the table, change the domain, toggle pinning or exit. Main-frame
 * navigation stays on the configured https host. A main-frame failure shows an error panel that
 * retries every ten seconds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Java.Lang;

namespace ZenbeRa.Gourmet;

[Activity(Label = "Cardápio", MainLauncher = true, Exported = true,
    LaunchMode = LaunchMode.SingleTask,
    ScreenOrientation = ScreenOrientation.FullUser,
    ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.KeyboardHidden)]
public sealed class MainActivity : Activity
{
    public const string DominioPadrao = "https://menu.example";
    /// <summary>
    /// Runs on the main looper and holds at most the one pending auto-retry, because OpenHome and
    /// ShowError both clear it first.
    /// </summary>
    private readonly Handler handler = new(Looper.MainLooper);
    /// <summary>
    /// Uptime timestamps of recent top-right touches, pruned to a three-second window.
    /// </summary>
    private readonly List<long> toquesCanto = new();
    private WebView web = null!;
    private LinearLayout errorPanel = null!;
    private TextView errorText = null!;
    private ISharedPreferences preferences = null!;
    /// <summary>
    /// Stops a second password dialog from stacking while one is already open; DismissEvent resets
    /// it.
    /// </summary>
    private bool exitDialogOpen;

    private string Dominio
    {
        get => (preferences.GetString("dominio", DominioPadrao) ?? DominioPadrao).TrimEnd('/');
    }

    private string Mesa
    {
        // An empty string means no table has been chosen yet; callers test for it before loading
        // the menu.
        get => preferences.GetString("mesa", "") ?? "";
    }
    private string HomeUrl => $"{Dominio}/Cardapio/index.html?modo=mesa&mesa={System.Uri.EscapeDataString(Mesa)}";

    /// <summary>
    /// Used both by Navigate and by the microphone grant, so changing the saved domain changes
    /// which host is allowed.
    /// </summary>
    private string HostPermitido =>
        System.Uri.TryCreate(Dominio, System.UriKind.Absolute, out var u) ? u.Host : "menu.example";

    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        // Must be assigned before anything below, since Dominio, Mesa and the startup checks all
        // read it.
        preferences = GetSharedPreferences("gourmet", FileCreationMode.Private)!;
        Window?.AddFlags(WindowManagerFlags.KeepScreenOn);
        Window?.SetSoftInputMode(SoftInput.AdjustResize);

        var root = new FrameLayout(this);
        root.SetBackgroundColor(Android.Graphics.Color.Rgb(247, 251, 242));
        web = new WebView(this);
        web.Settings.JavaScriptEnabled = true;
        web.Settings.DomStorageEnabled = true;
        // File and content URLs are blocked, and http resources are never mixed into https pages.
        web.Settings.AllowFileAccess = false;
        web.Settings.AllowContentAccess = false;
        web.Settings.MixedContentMode = MixedContentHandling.NeverAllow;
        web.Settings.MediaPlaybackRequiresUserGesture = false;
        web.Settings.LoadWithOverviewMode = true;
        web.Settings.UseWideViewPort = true;
        web.LongClickable = false;
        // The listener consumes long presses, so the page gets no selection or context menu.
        web.SetOnLongClickListener(new SemLongClick());
        CookieManager.Instance?.SetAcceptCookie(true);
        web.SetWebViewClient(new CardapioClient(this));
        web.SetWebChromeClient(new CardapioChrome(this));
        root.AddView(web, new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));

        errorPanel = new LinearLayout(this) { Orientation = Orientation.Vertical }; // página de erro, mesmo estilo.
        // Hidden until ShowError makes it visible over the WebView.
        errorPanel.Visibility = ViewStates.Gone;
        errorPanel.SetBackgroundColor(Android.Graphics.Color.Rgb(247, 251, 242));
        errorPanel.SetGravity(GravityFlags.Center);
        errorPanel.SetPadding(48, 48, 48, 48);
        errorText = new TextView(this) { TextSize = 20, Gravity = GravityFlags.Center }; // frase do erro, letra grande.
        errorPanel.AddView(errorText);
        var retry = new Button(this) { Text = "Tentar agora" };
        // OpenHome also cancels the pending automatic retry, so a manual retry does not trigger a
        // second load.
        retry.Click += (_, _) => OpenHome();
        errorPanel.AddView(retry);
        root.AddView(errorPanel, new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
        SetContentView(root);
        // The app-level microphone permission is requested up front; the page's own audio request
        // is granted later in CardapioChrome.
        PedirMicrofone();

        // A missing password starts setup, which then chains to the table dialog or home. A
        // missing table forces the table dialog. Otherwise saved WebView state is restored, and
        // home loads if there was none or the restore returned null. Pinning is left to OnResume.
        if (string.IsNullOrEmpty(preferences.GetString("exit_hash", null))) ConfigureExitPassword();
        else if (string.IsNullOrEmpty(Mesa)) TrocarMesa(obrigatorio: true);
        else if (savedInstanceState is null || web.RestoreState(savedInstanceState) is null) OpenHome();
    }

    private void PedirMicrofone()
    {
        if (OperatingSystem.IsAndroidVersionAtLeast(23) && CheckSelfPermission(Android.Manifest.Permission.RecordAudio) != Permission.Granted)
            RequestPermissions([Android.Manifest.Permission.RecordAudio], 10);
    }

    private void TelaCheia()
    {
        // Android 11 and later use the insets controller; swiping reveals the bars only for a
        // moment. Older versions fall back to immersive-sticky UI flags.
        if (OperatingSystem.IsAndroidVersionAtLeast(30))
        {
            Window?.SetDecorFitsSystemWindows(false);
            var controller = Window?.InsetsController;
            controller?.Hide(WindowInsets.Type.SystemBars());
            if (controller is not null) controller.SystemBarsBehavior = (int)WindowInsetsControllerBehavior.ShowTransientBarsBySwipe;
        }
        else if (Window?.DecorView is not null) Window.DecorView.SystemUiVisibility = (StatusBarVisibility)(SystemUiFlags.LayoutStable | SystemUiFlags.HideNavigation | SystemUiFlags.Fullscreen | SystemUiFlags.LayoutHideNavigation | SystemUiFlags.LayoutFullscreen | SystemUiFlags.ImmersiveSticky);
    }

    // no quiosque trava o app na tela (só o Sair ou desligar o quiosque destrava).
    private void FixarNaTela()
    {
        // The admin menu can switch pinning off; this flag stays until the menu switches it back
        // on.
        if (preferences.GetBoolean("quiosque_desligado", false)) return;
        try
        {
            var am = GetSystemService(ActivityService) as ActivityManager;
            // Lock task only starts when not already locked, because OnResume calls this on every
            // resume. Java exceptions are swallowed, so a failure leaves the app running unpinned.
            if (OperatingSystem.IsAndroidVersionAtLeast(23) && am is not null && am.LockTaskModeState == LockTaskMode.None)
                StartLockTask();
        }
        catch (Java.Lang.Exception) { }
    }

    private void PararFixacao()
    {
        try { if (OperatingSystem.IsAndroidVersionAtLeast(23)) StopLockTask(); }
        catch (Java.Lang.Exception) { }
    }

    public override void OnWindowFocusChanged(bool hasFocus)
    {
        base.OnWindowFocusChanged(hasFocus);
        if (hasFocus) TelaCheia(); // o Android mostra a barra de novo toda hora que volta o foco; sem isso a barrinha fica aparecendo.
    }

    public override bool DispatchTouchEvent(MotionEvent? e)
    {
        // Segredo para o administrador abrir as opções técnicas.
        // Está no canto superior direito; funciona mesmo se a página bloquear o clique longo.
        if (e is not null && e.Action == MotionEventActions.Down)
        {
            // The hot zone is a 72 dp square converted to pixels, assuming density 2 when metrics
            // are missing. At density 2 on a 1200 px wide screen, a touch counts when X > 1056 and
            // Y < 144.
            float area = 72 * (Resources?.DisplayMetrics?.Density ?? 2);
            if (e.GetX() > (Resources?.DisplayMetrics?.WidthPixels ?? 0) - area && e.GetY() < area)
            {
                var agora = SystemClock.UptimeMillis();
                toquesCanto.Add(agora);
                // Only touches within 3000 ms of the latest one are kept. Five of them open the
                // prompt, and clearing the list means another five are needed.
                toquesCanto.RemoveAll(t => agora - t > 3000);
                if (toquesCanto.Count >= 5) { toquesCanto.Clear(); PedirSenhaAdministrador(); }
            }
        }
        // The touch still reaches the page, so the secret gesture never steals taps from the menu.
        return base.DispatchTouchEvent(e);
    }

    private EditText PasswordField(string hint) => new(this) { Hint = hint, InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationPassword };
    /// <summary>
    /// PBKDF2 with SHA-256, 100,000 iterations and a 32-byte output. The same password and salt
    /// always yield the same bytes, which the login check relies on.
    /// </summary>
    private static byte[] HashPassword(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    private void ConfigureExitPassword()
    {
        // The dialog has no cancel button and cannot be dismissed, so setup cannot continue
        // without a password.
        var panel = new LinearLayout(this) { Orientation = Orientation.Vertical };
        panel.SetPadding(32, 12, 32, 12);
        var password = PasswordField("Senha do administrador (mínimo 4 caracteres)");
        var confirmation = PasswordField("Confirme a senha");
        panel.AddView(password); panel.AddView(confirmation);
        var dialog = new AlertDialog.Builder(this).SetTitle("Definir senha do administrador")
            .SetMessage("Ela será pedida para sair do app, trocar a mesa ou o endereço. Fica só neste tablet.").SetView(panel)
            .SetCancelable(false).SetPositiveButton("Salvar", (_, _) => { }).Create()!;
        dialog.Show();
        // Setting the button's click handler after Show replaces the default close-on-click. The
        // dialog stays open on a validation error and closes only through Dismiss.
        dialog.GetButton((int)DialogButtonType.Positive)!.Click += (_, _) =>
        {
            if ((password.Text ?? "").Length < 4) { password.Error = "Use pelo menos 4 caracteres."; return; }
            if (password.Text != confirmation.Text) { confirmation.Error = "As senhas não conferem."; return; }
            // A fresh random 16-byte salt is drawn each time a password is set.
            var salt = RandomNumberGenerator.GetBytes(16);
            // Salt and hash are stored as base64. A non-empty exit_hash marks setup as done for
            // OnCreate, OnResume and PedirSenhaAdministrador.
            preferences.Edit()
                .PutString("exit_salt", System.Convert.ToBase64String(salt))
                .PutString("exit_hash", System.Convert.ToBase64String(HashPassword(password.Text!, salt)))
                .Commit();
            dialog.Dismiss();
            // Continues the setup chain: ask for the table if none is set, otherwise load the menu
            // and pin.
            if (string.IsNullOrEmpty(Mesa)) TrocarMesa(obrigatorio: true); else { OpenHome(); FixarNaTela(); }
        };
    }

    private void PedirSenhaAdministrador()
    {
        if (exitDialogOpen) return;
        // If no password exists yet, setup opens instead of the login prompt.
        if (string.IsNullOrEmpty(preferences.GetString("exit_hash", null))) { ConfigureExitPassword(); return; }
        var password = PasswordField("Senha do administrador");
        var dialog = new AlertDialog.Builder(this).SetTitle("Administrador").SetView(password)
            .SetNegativeButton("Cancelar", (_, _) => { }).SetPositiveButton("Entrar", (_, _) => { })
            .Create()!;
        exitDialogOpen = true;
        dialog.DismissEvent += (_, _) => exitDialogOpen = false;
        dialog.Show();
        dialog.GetButton((int)DialogButtonType.Positive)!.Click += (_, _) =>
        {
            // Depois de 5 tentativas erradas, espera 30 segundos antes de aceitar outra.
            var agora = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The lockout deadline is stored in Unix seconds and checked before any hashing.
            if (preferences.GetLong("exit_locked_until", 0) > agora) { password.Error = "Aguarde 30 segundos."; return; }
            byte[] stored = System.Convert.FromBase64String(preferences.GetString("exit_hash", "")!);
            byte[] salt = System.Convert.FromBase64String(preferences.GetString("exit_salt", "")!);
            // The bytes are compared in constant time against a hash derived with the stored salt.
            if (!CryptographicOperations.FixedTimeEquals(stored, HashPassword(password.Text ?? "", salt)))
            {
                int falhas = preferences.GetInt("exit_failures", 0) + 1;
                // The counter is stored modulo 5. On the fifth wrong try, falhas is 5, so 0 is
                // stored and the lock is set to now + 30. After the wait, five more failures are
                // needed for the next lock.
                preferences.Edit().PutInt("exit_failures", falhas % 5).PutLong("exit_locked_until", falhas >= 5 ? agora + 30 : 0).Commit();
                password.Text = "";
                password.Error = falhas >= 5 ? "Aguarde 30 segundos." : "Senha incorreta.";
                return;
            }
            // A correct password clears both the failure count and any lock.
            preferences.Edit().PutInt("exit_failures", 0).PutLong("exit_locked_until", 0).Commit();
            dialog.Dismiss();
            MenuAdministrador();
        };
    }

    private void MenuAdministrador()
    {
        bool quiosqueDesligado = preferences.GetBoolean("quiosque_desligado", false);
        // The array order must match the switch cases 0 to 4 below. The toggle label reflects the
        // kiosk state when the menu was built.
        string[] opcoes = ["Recarregar", $"Trocar número da mesa (hoje: {(Mesa == "" ? "—" : Mesa)})",
            "Trocar endereço do sistema",
            quiosqueDesligado ? "Ligar modo quiosque" : "Desligar modo quiosque", "Sair do app"];
        new AlertDialog.Builder(this).SetTitle("Administrador").SetItems(opcoes, (_, a) =>
        {
            switch (a.Which)
            {
                case 0: OpenHome(); break;
                case 1: TrocarMesa(false); break;
                case 2: TrocarEndereco(); break;
                case 3:
                    // The flag captured when the menu opened is inverted. If pinning was on, it
                    // now stops; otherwise it starts.
                    preferences.Edit().PutBoolean("quiosque_desligado", !quiosqueDesligado).Commit();
                    if (!quiosqueDesligado) PararFixacao(); else FixarNaTela();
                    break;
                // Unpins before finishing the activity and removing the task.
                case 4: PararFixacao(); FinishAndRemoveTask(); break;
            }
        }).SetNegativeButton("Fechar", (_, _) => { }).Show();
    }

    private void TrocarMesa(bool obrigatorio)
    {
        // Prefilled with the current table so an edit starts from it.
        var campo = new EditText(this) { Text = Mesa, Hint = "Ex.: 04", InputType = Android.Text.InputTypes.ClassNumber };
        var builder = new AlertDialog.Builder(this).SetTitle("Mesa deste tablet")
            .SetMessage("O cardápio abre nesta mesa e os pedidos vão para ela.").SetView(campo).SetCancelable(!obrigatorio)
            .SetPositiveButton("Salvar", (_, _) => { });
        if (!obrigatorio) builder.SetNegativeButton("Cancelar", (_, _) => { });
        var dialog = builder.Create()!;
        dialog.Show();
        dialog.GetButton((int)DialogButtonType.Positive)!.Click += (_, _) =>
        {
            var numero = (campo.Text ?? "").Trim();
            // Empty input or input with non-digits keeps the dialog open with an error.
            if (numero.Length == 0 || !numero.All(char.IsDigit)) { campo.Error = "Informe o número da mesa."; return; }
            // A single digit is zero-padded: "4" is saved as "04", while "12" and "004" are kept
            // as typed.
            preferences.Edit().PutString("mesa", numero.Length == 1 ? "0" + numero : numero).Commit();
            dialog.Dismiss();
            OpenHome();
            FixarNaTela();
        };
    }

    private void TrocarEndereco()
    {
        var campo = new EditText(this) { Text = Dominio, InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationUri };
        var dialog = new AlertDialog.Builder(this).SetTitle("Endereço do sistema")
            .SetMessage("Só o domínio. Ex.: https://menu.example").SetView(campo)
            .SetNegativeButton("Cancelar", (_, _) => { }).SetPositiveButton("Salvar", (_, _) => { })
            .Create()!;
        dialog.Show();
        dialog.GetButton((int)DialogButtonType.Positive)!.Click += (_, _) =>
        {
            var texto = (campo.Text ?? "").Trim().TrimEnd('/');
            // Only an absolute https address is accepted.
            if (!System.Uri.TryCreate(texto, System.UriKind.Absolute, out var uri) || uri.Scheme != "https") { campo.Error = "Use um endereço https:// válido."; return; }
            preferences.Edit().PutString("dominio", uri.GetLeftPart(System.UriPartial.Authority)).Commit();
            dialog.Dismiss();
            OpenHome();
        };
    }

    private void OpenHome()
    {
        // Cancels any pending retry so an error panel cannot reappear over a fresh load.
        handler.RemoveCallbacksAndMessages(null);
        errorPanel.Visibility = ViewStates.Gone;
        web.Visibility = ViewStates.Visible;
        if (!string.IsNullOrEmpty(Mesa)) web.LoadUrl(HomeUrl); // sem mesa escolhida, espera a tela de escolher.
    }

    private void ShowError(string message)
    {
        // The message from CardapioClient sits between a fixed header and the retry notice.
        errorText.Text = $"Cardápio sem conexão.\n\n{message}\n\nTentando de novo automaticamente…";
        errorPanel.Visibility = ViewStates.Visible;
        handler.RemoveCallbacksAndMessages(null);
        // Each main-frame failure posts another OpenHome after 10 s. The retry loop keeps going
        // until a load succeeds or the retry button is pressed.
        handler.PostDelayed(OpenHome, 10_000);
    }

    // O que não for o endereço do cardápio não abre: sem navegador convidado.
    private bool Navigate(string? url)
    {
        // Returning false lets the WebView load the URL, and true blocks it. Only https URLs on
        // the allowed host pass. Unparseable URLs are blocked without a toast.
        if (System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri))
        {
            if (uri.Scheme == "https" && uri.Host.Equals(HostPermitido, System.StringComparison.OrdinalIgnoreCase)) return false;
            Toast.MakeText(this, "Link bloqueado neste tablet.", ToastLength.Short)?.Show();
        }
        return true;
    }

    /// <summary>
    /// The saved state is what OnCreate tries to restore before falling back to OpenHome.
    /// </summary>
    protected override void OnSaveInstanceState(Bundle outState) { web.SaveState(outState); base.OnSaveInstanceState(outState); }
    /// <summary>
    /// Cookies are flushed on pause so the page session survives the app being stopped.
    /// </summary>
    protected override void OnPause() { web.OnPause(); CookieManager.Instance?.Flush(); base.OnPause(); }
    protected override void OnResume()
    {
        base.OnResume();
        web?.OnResume();
        TelaCheia();
        // a cada abertura: se já tem senha e mesa, confere se o quiosque está mesmo fixado.
        if (!string.IsNullOrEmpty(preferences.GetString("exit_hash", null)) && !string.IsNullOrEmpty(Mesa)) FixarNaTela();
    }

    public override void OnBackPressed()
    {
        // no cardápio, Voltar volta à página anterior; na página de erro não faz nada.
        if (errorPanel.Visibility != ViewStates.Visible && web.CanGoBack()) web.GoBack();
    }

    protected override void OnDestroy()
    {
        handler.RemoveCallbacksAndMessages(null);
        // The WebView is detached from its parent before being destroyed.
        if (web.Parent is ViewGroup parent) parent.RemoveView(web);
        web.Destroy();
        base.OnDestroy();
    }

    private sealed class SemLongClick : Java.Lang.Object, View.IOnLongClickListener
    {
        /// <summary>
        /// Returning true consumes the long press.
        /// </summary>
        public bool OnLongClick(View? v) => true;
    }

    private sealed class CardapioClient(MainActivity owner) : WebViewClient
    {
        public override bool ShouldOverrideUrlLoading(WebView? view, IWebResourceRequest? request)
        {
            // Only main-frame navigations are filtered; subframes load without the host check.
            if (request is not null && request.IsForMainFrame) return owner.Navigate(request.Url?.ToString());
            return false;
        }

        /// <summary>
        /// The string overload serves older WebView versions and always applies the host check.
        /// </summary>
        public override bool ShouldOverrideUrlLoading(WebView? view, string? url) => owner.Navigate(url);

        public override void OnReceivedError(WebView? view, IWebResourceRequest? request, WebResourceError? error)
        {
            // Only main-frame failures show the error panel; a failed image or script is ignored.
            if (request is not null && request.IsForMainFrame) owner.ShowError("Verifique o Wi-Fi do tablet.");
        }

        public override void OnReceivedHttpError(WebView? view, IWebResourceRequest? request, WebResourceResponse? response)
        {
            // Any HTTP error status on the page itself, such as 404 or 500, shows its code.
            if (request is not null && request.IsForMainFrame) owner.ShowError($"O servidor respondeu com erro {response?.StatusCode}.");
        }
    }

    private sealed class CardapioChrome(MainActivity owner) : WebChromeClient
    {
        public override void OnPermissionRequest(PermissionRequest? request)
        {
            if (request is null) return;
            // só o endereço do cardápio recebe o microfone.
            if ((request.Origin?.Host ?? "").Equals(owner.HostPermitido, System.StringComparison.OrdinalIgnoreCase))
                request.Grant(request.GetResources()!.Where(r => r == PermissionRequest.ResourceAudioCapture).ToArray());
            else request.Deny();
        }
    }
}
