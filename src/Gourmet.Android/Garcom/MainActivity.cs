/*
 * Hosts one full-screen WebView that loads a configurable https home address kept in the "garcom"
 * shared preferences, and, once an administrator password exists, pins the app with lock task.
 * Main-frame navigation is limited to https pages on the home address's host, and main-frame load
 * failures put an error panel over the page that retries every 10 seconds. Five taps in the
 * top-right corner within 3 seconds open a password dialog, which checks against a PBKDF2 hash and
 * salt stored at first run. The correct password opens a menu to reload, change the address,
 * toggle kiosk mode or exit. A boot receiver starts the activity after the device boots.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Java.Lang;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Uri = System.Uri;

namespace ZenbeRa.Gourmet.Garcom
{
    /// <summary>
    /// The listed configuration changes are handled without recreating the activity, so the WebView
    /// and its page survive rotation and keyboard changes; SingleTask keeps one instance in its
    /// task.
    /// </summary>
    [Activity(
        Label = "Garçom",
        MainLauncher = true,
        Exported = true,
        LaunchMode = LaunchMode.SingleTask,
        ScreenOrientation = ScreenOrientation.Portrait,
        ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.KeyboardHidden)]
    public sealed class MainActivity : Activity
    {
        /// <summary>
        /// Used when no "home_url" preference exists; TrocarEndereco only ever stores absolute
        /// https addresses over it.
        /// </summary>
        public const string HomeUrlPadrao = "https://sistema.example/index.html";
        /// <summary>
        /// Holds at most the pending automatic OpenHome retry, since every path that posts or loads
        /// first calls RemoveCallbacksAndMessages(null).
        /// </summary>
        private readonly Handler handler = new(Looper.MainLooper!);
        /// <summary>
        /// Uptime timestamps of corner taps, pruned to the last 3000 ms on each new tap.
        /// </summary>
        private readonly List<long> toquesCanto = [];
        private WebView? web;
        private LinearLayout? errorPanel;
        private TextView? errorText;
        private ISharedPreferences? preferences;
        /// <summary>
        /// Stops a second password dialog from stacking; cleared by the dialog's DismissEvent.
        /// </summary>
        private bool exitDialogOpen;

        /// <summary>
        /// Read fresh on every access, so a saved address takes effect at the next OpenHome.
        /// </summary>
        private string HomeUrl => preferences!.GetString("home_url", HomeUrlPadrao) ?? HomeUrlPadrao;
        /// <summary>
        /// If the stored address does not parse, the fixed host is used instead; both Navigate and
        /// the microphone grant compare against this host ignoring case.
        /// </summary>
        private string HostPermitido =>
            Uri.TryCreate(HomeUrl, UriKind.Absolute, out var uri) ? uri.Host : "sistema.example";

        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Must be set before anything else runs, because HomeUrl and the password code
            // dereference it with the null-forgiving operator.
            preferences = GetSharedPreferences("garcom", FileCreationMode.Private);
            Window?.AddFlags(WindowManagerFlags.KeepScreenOn);
            Window?.SetSoftInputMode(SoftInput.AdjustResize);

            var root = new FrameLayout(this);
            root.SetBackgroundColor(Color.Rgb(247, 251, 242));

            web = new WebView(this);
            web.Settings.JavaScriptEnabled = true;
            web.Settings.DomStorageEnabled = true;
            // File and content URLs are off and mixed content is never allowed, so the https page
            // cannot pull http subresources.
            web.Settings.AllowFileAccess = false;
            web.Settings.AllowContentAccess = false;
            web.Settings.MixedContentMode = MixedContentHandling.NeverAllow;
            web.Settings.MediaPlaybackRequiresUserGesture = false;
            web.Settings.LoadWithOverviewMode = true;
            web.Settings.UseWideViewPort = true;
            // Returning true from the listener consumes every long press, so the WebView's own
            // long-press handling does not run.
            web.LongClickable = false;
            web.SetOnLongClickListener(new SemLongClick());
            // Cookies are kept so the site's session persists; OnPause flushes them to storage.
            CookieManager.Instance?.SetAcceptCookie(true);
            web.SetWebViewClient(new GarcomClient(this));
            web.SetWebChromeClient(new GarcomChrome(this));
            root.AddView(web, new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));

            // Added to the FrameLayout after the WebView, so when visible it is drawn on top of
            // the page.
            errorPanel = new LinearLayout(this) { Orientation = Orientation.Vertical };
            errorPanel.Visibility = ViewStates.Gone;
            errorPanel.SetBackgroundColor(Color.Rgb(247, 251, 242));
            errorPanel.SetGravity(GravityFlags.Center);
            errorPanel.SetPadding(48, 48, 48, 48);
            errorText = new TextView(this) { TextSize = 18, Gravity = GravityFlags.Center };
            errorPanel.AddView(errorText);
            Button retry = new(this) { Text = "Tentar agora" };
            // OpenHome also cancels any pending automatic retry, so a manual retry does not cause
            // a second load shortly after.
            retry.Click += (_, _) => OpenHome();
            errorPanel.AddView(retry);
            root.AddView(errorPanel, new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));

            SetContentView(root);
            // The runtime microphone permission is needed before GarcomChrome can pass audio
            // capture on to the page; runtime requests only exist from API 23.
            if (OperatingSystem.IsAndroidVersionAtLeast(23) &&
                CheckSelfPermission(Android.Manifest.Permission.RecordAudio) != Permission.Granted)
                RequestPermissions([Android.Manifest.Permission.RecordAudio], 10);
            // RestoreState returns null when the bundle held no WebView state, so both a fresh
            // start and an empty bundle load the home address.
            if (savedInstanceState is null || web.RestoreState(savedInstanceState) is null) OpenHome();
            // On first run no hash exists, so the non-cancelable setup dialog opens, and lock task
            // only starts after a password is saved.
            if (string.IsNullOrEmpty(preferences.GetString("exit_hash", null))) ConfigureExitPassword();
        }

        /// <summary>
        /// Hides the system bars, using the insets controller on API 30 and later and the legacy
        /// visibility flags before that; called on focus gain and resume because the bars can come
        /// back.
        /// </summary>
        private void TelaCheia()
        {
            if (OperatingSystem.IsAndroidVersionAtLeast(30))
            {
                Window?.SetDecorFitsSystemWindows(false);
                var controller = Window?.InsetsController;
                controller?.Hide(WindowInsets.Type.SystemBars());
                if (controller is not null) controller.SystemBarsBehavior = (int)WindowInsetsControllerBehavior.ShowTransientBarsBySwipe;
            }
            else if (Window?.DecorView is not null)
                Window.DecorView.SystemUiVisibility = (StatusBarVisibility)(
                    SystemUiFlags.Fullscreen | SystemUiFlags.HideNavigation | SystemUiFlags.ImmersiveSticky |
                    SystemUiFlags.LayoutStable | SystemUiFlags.LayoutFullscreen | SystemUiFlags.LayoutHideNavigation);
        }

        /// <summary>
        /// Does nothing when kiosk mode is turned off; starts lock task only if none is active, and
        /// a Java exception from the call is caught, leaving the app running unpinned.
        /// </summary>
        private void FixarNaTela()
        {
            if (preferences!.GetBoolean("quiosque_desligado", false)) return;
            try
            {
                var activityManager = GetSystemService(ActivityService) as ActivityManager;
                if (OperatingSystem.IsAndroidVersionAtLeast(23) && activityManager?.LockTaskModeState == LockTaskMode.None)
                    StartLockTask();
            }
            catch (Java.Lang.Exception) { }
        }

        public override void OnWindowFocusChanged(bool hasFocus)
        {
            base.OnWindowFocusChanged(hasFocus);
            if (hasFocus) TelaCheia();
        }

        public override bool DispatchTouchEvent(MotionEvent? e)
        {
            if (e is not null && e.Action == MotionEventActions.Down)
            {
                // The hot zone is 72 dp square; at density 2.75 that is 198 px, so on a 1080 px
                // wide screen a down event needs x > 882 and y < 198.
                var area = 72f * (Resources?.DisplayMetrics?.Density ?? 2f);
                var largura = Resources?.DisplayMetrics?.WidthPixels ?? 0;
                if (e.GetX() > largura - area && e.GetY() < area)
                {
                    var agora = SystemClock.UptimeMillis();
                    toquesCanto.Add(agora);
                    toquesCanto.RemoveAll(t => agora - t > 3000);
                    // Example: taps at 0, 500, 900, 1400 and 2000 ms all stay within 3000 ms, so
                    // the fifth tap clears the list and asks for the password.
                    if (toquesCanto.Count >= 5)
                    {
                        toquesCanto.Clear();
                        PedirSenhaAdministrador();
                    }
                }
            }
            // Every event still reaches the page, including the corner taps.
            return base.DispatchTouchEvent(e);
        }

        private EditText PasswordField(string hint) =>
            new(this) { Hint = hint, InputType = InputTypes.ClassText | InputTypes.TextVariationPassword };

        /// <summary>
        /// PBKDF2 with SHA-256, 100,000 iterations and a 32-byte output; the same call derives the
        /// stored hash and the value checked at login.
        /// </summary>
        private static byte[] HashPassword(string password, byte[] salt) =>
            Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

        private void ConfigureExitPassword()
        {
            var layout = new LinearLayout(this) { Orientation = Orientation.Vertical };
            layout.SetPadding(32, 12, 32, 12);
            var password = PasswordField("Senha do administrador (mínimo 4 caracteres)");
            var confirmation = PasswordField("Confirme a senha");
            layout.AddView(password);
            layout.AddView(confirmation);
            // The builder's positive listener is empty; the real handler is attached to the button
            // after Show, since the button exists only then, and it dismisses the dialog only when
            // input is valid.
            var dialog = new AlertDialog.Builder(this)
                .SetTitle("Definir senha do administrador")
                .SetMessage("Ela será pedida para sair do app ou trocar o endereço. É diferente da senha de login do sistema.")
                .SetView(layout)
                .SetCancelable(false)
                .SetPositiveButton("Salvar", (_, _) => { })
                .Create();
            dialog!.Show();
            dialog.GetButton((int)DialogButtonType.Positive)!.Click += (_, _) =>
            {
                var senha = password.Text ?? "";
                if (senha.Length < 4)
                {
                    password.Error = "Use pelo menos 4 caracteres.";
                    return;
                }

                if (senha != confirmation.Text)
                {
                    confirmation.Error = "As senhas não conferem.";
                    return;
                }

                // A new 16-byte random salt is made on every save and stored base64-encoded beside
                // the hash; Commit writes synchronously.
                var salt = RandomNumberGenerator.GetBytes(16);
                preferences!.Edit()!
                    .PutString("exit_salt", Convert.ToBase64String(salt))
                    .PutString("exit_hash", Convert.ToBase64String(HashPassword(senha, salt)))
                    .Commit();
                dialog.Dismiss();
                // Lock task starts only after a password exists; OnResume follows the same rule.
                FixarNaTela();
            };
        }

        private void PedirSenhaAdministrador()
        {
            if (exitDialogOpen) return;

            // With no hash stored, the corner gesture leads to setup instead of a login prompt.
            if (string.IsNullOrEmpty(preferences!.GetString("exit_hash", null)))
            {
                ConfigureExitPassword();
                return;
            }

            var password = PasswordField("Senha do administrador");
            var dialog = new AlertDialog.Builder(this)
                .SetTitle("Administrador")
                .SetView(password)
                .SetNegativeButton("Cancelar", (_, _) => { })
                .SetPositiveButton("Entrar", (_, _) => { })
                .Create();
            // The flag is set before Show, and DismissEvent clears it on cancel, success or any
            // other dismissal.
            exitDialogOpen = true;
            dialog!.DismissEvent += (_, _) => exitDialogOpen = false;
            dialog.Show();
            dialog.GetButton((int)DialogButtonType.Positive)!.Click += (_, _) =>
            {
                var agora = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The lockout is stored as wall-clock Unix seconds, so it also holds across
                // restarts.
                if (preferences.GetLong("exit_locked_until", 0) > agora)
                {
                    password.Error = "Aguarde 30 segundos.";
                    return;
                }

                var hash = Convert.FromBase64String(preferences.GetString("exit_hash", "")!);
                var salt = Convert.FromBase64String(preferences.GetString("exit_salt", "")!);
                // FixedTimeEquals compares the stored and freshly derived 32-byte hashes without
                // returning early on the first differing byte.
                if (!CryptographicOperations.FixedTimeEquals(hash, HashPassword(password.Text ?? "", salt)))
                {
                    // Example: with 4 failures stored, this one makes 5, so the count is stored as
                    // 0 and the lock set to now plus 30 seconds; failures 1 to 4 are stored as
                    // they are with no lock.
                    var falhas = preferences.GetInt("exit_failures", 0) + 1;
                    preferences.Edit()!
                        .PutInt("exit_failures", falhas % 5)
                        .PutLong("exit_locked_until", falhas >= 5 ? agora + 30 : 0)
                        .Commit();
                    password.Text = "";
                    password.Error = falhas >= 5 ? "Aguarde 30 segundos." : "Senha incorreta.";
                    return;
                }

                // A correct password resets both the failure count and the lock.
                preferences.Edit()!.PutInt("exit_failures", 0).PutLong("exit_locked_until", 0).Commit();
                dialog.Dismiss();
                MenuAdministrador();
            };
        }

        private void MenuAdministrador()
        {
            // This snapshot sets the third option's label and what choosing it stores, even if the
            // preference changes while the menu is open.
            var quiosqueDesligado = preferences!.GetBoolean("quiosque_desligado", false);
            var opcoes = new[]
            {
                "Recarregar",
                "Trocar endereço do sistema",
                quiosqueDesligado ? "Ligar modo quiosque" : "Desligar modo quiosque",
                "Sair do app"
            };
            new AlertDialog.Builder(this)
                .SetTitle("Administrador")
                .SetItems(opcoes, (_, e) =>
                {
                    switch (e.Which)
                    {
                        case 0:
                            OpenHome();
                            break;
                        case 1:
                            TrocarEndereco();
                            break;
                        case 2:
                            // Turning kiosk mode off also stops the current lock task; turning it
                            // on pins again at once.
                            preferences.Edit()!.PutBoolean("quiosque_desligado", !quiosqueDesligado).Commit();
                            if (!quiosqueDesligado) PararFixacao();
                            else FixarNaTela();
                            break;
                        case 3:
                            // Unpins first, then finishes the activity and removes its task.
                            PararFixacao();
                            FinishAndRemoveTask();
                            break;
                    }
                })
                .SetNegativeButton("Fechar", (_, _) => { })
                .Show();
        }

        private void PararFixacao()
        {
            try
            {
                if (OperatingSystem.IsAndroidVersionAtLeast(23)) StopLockTask();
            }
            catch (Java.Lang.Exception) { }
        }

        private void TrocarEndereco()
        {
            // Prefilled with the current address; the text is trimmed before checking.
            var campo = new EditText(this) { Text = HomeUrl, InputType = InputTypes.ClassText | InputTypes.TextVariationUri };
            var dialog = new AlertDialog.Builder(this)
                .SetTitle("Endereço do sistema")
                .SetMessage("Ex.: https://sistema.example/index.html")
                .SetView(campo)
                .SetNegativeButton("Cancelar", (_, _) => { })
                .SetPositiveButton("Salvar", (_, _) => { })
                .Create();
            dialog!.Show();
            dialog.GetButton((int)DialogButtonType.Positive)!.Click += (_, _) =>
            {
                var endereco = (campo.Text ?? "").Trim();
                // Only absolute https addresses are saved; their host becomes HostPermitido at
                // once.
                if (!Uri.TryCreate(endereco, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
                {
                    campo.Error = "Use um endereço https:// válido.";
                    return;
                }

                preferences!.Edit()!.PutString("home_url", endereco).Commit();
                dialog.Dismiss();
                OpenHome();
            };
        }

        /// <summary>
        /// Cancels a pending retry, hides the error panel and loads the current home address.
        /// </summary>
        private void OpenHome()
        {
            handler.RemoveCallbacksAndMessages(null);
            errorPanel!.Visibility = ViewStates.Gone;
            web!.Visibility = ViewStates.Visible;
            web.LoadUrl(HomeUrl);
        }

        private void ShowError(string message)
        {
            // The WebView stays visible under the panel; each new error replaces the message and
            // restarts the 10-second timer, so only one retry is pending.
            errorText!.Text = "Sem conexão com o sistema.\n\n" + message + "\n\nTentando de novo automaticamente…";
            errorPanel!.Visibility = ViewStates.Visible;
            handler.RemoveCallbacksAndMessages(null);
            handler.PostDelayed(OpenHome, 10_000);
        }

        /// <summary>
        /// Returns true to block the load and false to let the WebView proceed; unparseable URLs
        /// are blocked silently, while other blocked links show a toast.
        /// </summary>
        private bool Navigate(string? url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return true;
            if (uri.Scheme == Uri.UriSchemeHttps && uri.Host.Equals(HostPermitido, StringComparison.OrdinalIgnoreCase)) return false;
            Toast.MakeText(this, "Link bloqueado neste aparelho.", ToastLength.Short)?.Show();
            return true;
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            // Keeps the WebView history in the bundle for RestoreState in OnCreate.
            web!.SaveState(outState);
            base.OnSaveInstanceState(outState);
        }

        protected override void OnPause()
        {
            web!.OnPause();
            CookieManager.Instance?.Flush();
            base.OnPause();
        }

        protected override void OnResume()
        {
            base.OnResume();
            web?.OnResume();
            TelaCheia();
            // Pinning waits until a password exists, matching ConfigureExitPassword, which pins
            // after saving.
            if (!string.IsNullOrEmpty(preferences!.GetString("exit_hash", null))) FixarNaTela();
        }

        public override void OnBackPressed()
        {
            // Base is not called, so back never leaves the activity; it only moves back in page
            // history while the error panel is hidden.
            if (errorPanel?.Visibility != ViewStates.Visible && web!.CanGoBack()) web.GoBack();
        }

        protected override void OnDestroy()
        {
            // Cancels the retry and detaches the WebView from its parent before destroying it.
            handler.RemoveCallbacksAndMessages(null);
            (web?.Parent as ViewGroup)?.RemoveView(web);
            web?.Destroy();
            base.OnDestroy();
        }

        private sealed class SemLongClick : Java.Lang.Object, View.IOnLongClickListener
        {
            public bool OnLongClick(View? v) => true;
        }

        private sealed class GarcomClient(MainActivity owner) : WebViewClient
        {
            /// <summary>
            /// Only main-frame navigations are checked; a null request or a subframe request
            /// returns false and loads unchecked.
            /// </summary>
            public override bool ShouldOverrideUrlLoading(WebView? view, IWebResourceRequest? request) =>
                request is not null && request.IsForMainFrame && owner.Navigate(request.Url?.ToString());

            public override bool ShouldOverrideUrlLoading(WebView? view, string? url) => owner.Navigate(url);

            public override void OnReceivedError(WebView? view, IWebResourceRequest? request, WebResourceError? error)
            {
                // Failures of subresources and frames are ignored; only the main document switches
                // to the error panel.
                if (request is not null && request.IsForMainFrame) owner.ShowError("Verifique o Wi-Fi do aparelho.");
            }

            public override void OnReceivedHttpError(WebView? view, IWebResourceRequest? request, WebResourceResponse? response)
            {
                // HTTP error statuses for the main document show the status code in the panel.
                if (request is not null && request.IsForMainFrame)
                    owner.ShowError("O servidor respondeu com erro " + response?.StatusCode + ".");
            }
        }

        private sealed class GarcomChrome(MainActivity owner) : WebChromeClient
        {
            public override void OnPermissionRequest(PermissionRequest? request)
            {
                if (request is null) return;
                // From an origin on the allowed host only the audio capture resource is granted,
                // even if more was asked; any other origin is denied outright.
                if ((request.Origin?.Host ?? "").Equals(owner.HostPermitido, StringComparison.OrdinalIgnoreCase))
                    request.Grant(request.GetResources()!.Where(r => r == PermissionRequest.ResourceAudioCapture).ToArray());
                else request.Deny();
            }
        }
    }

    [BroadcastReceiver(Enabled = true, Exported = true)]
    [IntentFilter([Intent.ActionBootCompleted])]
    public sealed class AoLigarAparelho : BroadcastReceiver
    {
        public override void OnReceive(Context? context, Intent? intent)
        {
            // Ignores any intent whose action is not boot completed, even though the receiver is
            // exported.
            if (context is null || intent?.Action != Intent.ActionBootCompleted) return;
            var open = new Intent(context, typeof(MainActivity));
            // NewTask is needed because the activity is started from a receiver context, not from
            // an activity.
            open.AddFlags(ActivityFlags.NewTask);
            context.StartActivity(open);
        }
    }
}
