using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using PressF8.Core;

namespace PressF8.Shell
{
    /// <summary>
    /// Ventana principal: WebView2 a pantalla completa sobre el sitio.
    ///
    /// - Restaura geometría y clamp a monitor (ShellConfig).
    /// - Navegación: el host del sitio navega dentro; todo lo externo se
    ///   delega al navegador del sistema. Esquemas no web se bloquean.
    /// - Ingreso con Google por el navegador del sistema (ShellSignIn).
    /// - Diagnóstico en archivo local (ShellLog), nunca consola.
    /// - Auto-update en fondo con "siguiente intento desde"
    ///   (UpdatePolicy.NextAttemptMarker).
    /// </summary>
    public class MainForm : Form
    {
        public const string WindowTitle = "PressF8";

        /// <summary>Revisión de update periódica mientras la app queda abierta.</summary>
        private const int UpdateRecheckHours = 8;

        private readonly ShellConfig _config;
        private ShellSignIn _signIn;
        private readonly WebView2 _webView = new WebView2();
        private readonly CheckBox _pinBox = new CheckBox();
        private readonly CheckBox _autostartBox = new CheckBox();
        private readonly Label _versionLabel = new Label();
        private readonly Timer _updateTimer = new Timer();

        public MainForm(ShellConfig config)
        {
            _config = config;
            Text = WindowTitle;
            // The layout is written for 96 DPI and scaled by Windows on higher-DPI screens.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            // Icono: usa el .ico junto al exe. Si falta, deja el default.
            try
            {
                Icon = new Icon(Path.Combine(Application.StartupPath, "pressf8.ico"));
            }
            catch (Exception)
            {
                // Sin ícono o formato no reconocido: no bloquea el shell.
            }
            // TopMost is applied before the window first appears.
            TopMost = _config.AlwaysOnTop;

            var topBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 32,
                BackColor = Color.FromArgb(24, 26, 32),
            };
            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(4, 2, 4, 2),
            };

            _pinBox.Text = "📌 Siempre visible";
            _pinBox.Appearance = Appearance.Button;
            _pinBox.FlatStyle = FlatStyle.Flat;
            _pinBox.FlatAppearance.BorderSize = 0;
            _pinBox.FlatAppearance.CheckedBackColor = Color.FromArgb(0, 100, 90);
            _pinBox.ForeColor = Color.Gainsboro;
            _pinBox.AutoSize = true;
            _pinBox.Margin = new Padding(2, 1, 8, 1);
            _pinBox.Checked = _config.AlwaysOnTop;
            // The handler is attached after Checked is set, so the initial value does not trigger
            // a save.
            _pinBox.CheckedChanged += OnPinChanged;

            _autostartBox.Text = "Iniciar con Windows";
            _autostartBox.ForeColor = Color.Gainsboro;
            _autostartBox.AutoSize = true;
            _autostartBox.Margin = new Padding(2, 6, 2, 2);
            // The checkbox state comes from the registry, not from shell.ini.
            _autostartBox.Checked = Autostart.IsEnabled(Application.ExecutablePath);
            // The handler is attached after Checked is set, so building the form never writes to
            // the registry.
            _autostartBox.CheckedChanged += OnAutostartChanged;

            // Versión a la derecha: confirma qué build corre (y que el
            // update llegó). Se ancla al borde derecho de la barra.
            _versionLabel.Text = "v" + Program.AppVersion;
            _versionLabel.ForeColor = Color.DimGray;
            _versionLabel.AutoSize = false;
            _versionLabel.Width = 80;
            _versionLabel.TextAlign = ContentAlignment.MiddleRight;
            _versionLabel.Padding = new Padding(0, 0, 8, 0);
            _versionLabel.Dock = DockStyle.Right;

            bar.Controls.Add(_pinBox);
            bar.Controls.Add(_autostartBox);
            topBar.Controls.Add(bar);
            topBar.Controls.Add(_versionLabel);

            _webView.Dock = DockStyle.Fill;

            // Add Fill antes que la barra: BringToFront garantiza que el
            // WebView ocupe el espacio restante bajo la barra.
            Controls.Add(_webView);
            Controls.Add(topBar);
            _webView.BringToFront();

            // The timer starts only after the WebView has initialized.
            _updateTimer.Interval = UpdateRecheckHours * 60 * 60 * 1000;
            _updateTimer.Tick += (s, e) => Updater.CheckInBackground(_config, Program.ConfigPath, Program.AppVersion, this);

            Shown += OnShown;
            FormClosing += OnClosing;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            RestoreGeometry();
        }

        /// <summary>
        /// Restaura la última geometría con clamp a monitor: una coordenada
        /// fuera de cualquier pantalla dejaría la ventana inalcanzable.
        /// </summary>
        private void RestoreGeometry()
        {
            // The minimum is 400x300, so a zero or missing saved size still gives a usable window.
            var size = new Size(Math.Max(_config.W, 400), Math.Max(_config.H, 300));
            Size = size;

            if (_config.HasGeometry)
            {
                var rect = new Rectangle(_config.X, _config.Y, size.Width, size.Height);
                foreach (var screen in Screen.AllScreens)
                {
                    var overlap = Rectangle.Intersect(screen.WorkingArea, rect);
                    // The window is placed only if at least 120x80 of it lands on some working
                    // area. Otherwise Windows picks the position.
                    if (overlap.Width >= 120 && overlap.Height >= 80)
                    {
                        Location = new Point(_config.X, _config.Y);
                        break;
                    }
                }
            }

            // Maximize is applied after Size and Location, so RestoreBounds keeps the saved normal
            // geometry.
            if (_config.Maximized)
                WindowState = FormWindowState.Maximized;
        }

        private async void OnShown(object sender, EventArgs e)
        {
            try
            {
                // Datos del WebView2 bajo %LOCALAPPDATA%\PressF8\WebView2.
                string dataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    WindowTitle, "WebView2");
                // The data folder is fixed under LocalApplicationData, so cookies and the site
                // session persist across runs.
                var environment = await CoreWebView2Environment.CreateAsync(null, dataFolder, null);
                await _webView.EnsureCoreWebView2Async(environment);

                // Handlers are attached before Navigate so the very first navigation is filtered.
                _webView.CoreWebView2.NewWindowRequested += OnNewWindow;
                _webView.CoreWebView2.NavigationStarting += OnNavigationStarting;
                _webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                _webView.CoreWebView2.Navigate(_config.SiteUrl);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                ShellLog.Write("WebView2 Runtime AUSENTE — no se puede mostrar el sitio");
                MessageBox.Show(this,
                    "Falta el WebView2 Runtime de Microsoft (viene con Windows 10/11 y Edge).\n\n" +
                    "Descárgalo desde:\n" +
                    "https://developer.microsoft.com/microsoft-edge/webview2/",
                    WindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }
            catch (Exception ex)
            {
                // Registrar en log y avisar en vez de dejar una ventana en
                // blanco sin causa aparente.
                ShellLog.Write("inicialización del WebView2 FALLÓ: " + ex.Message);
                MessageBox.Show(this,
                    "No se pudo iniciar el navegador embebido: " + ex.Message,
                    WindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            // Auto-update al arrancar: no bloquea la apertura, resultado
            // solo en el log local.
            Updater.CheckInBackground(_config, Program.ConfigPath, Program.AppVersion, this);
            // Both the update check and the timer are reached only when initialization succeeded.
            // The failure paths return before this point.
            _updateTimer.Start();
        }

        /// <summary>
        /// Ruta del destino para log: NUNCA contiene query ni fragmento
        /// (riesgo de registrar correo, reset o token si el sitio redirige a
        /// una URL parametrizada). Si no se puede parsear el destino, registra
        /// un marcador neutro.
        /// </summary>
        private static string SafeUrlForLog(string url)
        {
            Uri parsed;
            if (!Uri.TryCreate(url, UriKind.Absolute, out parsed))
                return "(url ilegible)";
            return parsed.GetLeftPart(UriPartial.Path);
        }

        /// <summary>
        /// Navegación: el freno ES EL HOST. Lo que sale del host del sitio
        /// se delega al navegador del sistema; el login de Google arranca
        /// el ingreso por emparejamiento.
        /// </summary>
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Uri target;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out target))
            {
                ShellLog.Write("navegación BLOQUEADA: URI ilegible");
                e.Cancel = true;
                return;
            }

            Uri allowed;
            // If SiteUrl itself is unreadable, no navigation is filtered.
            if (!Uri.TryCreate(_config.SiteUrl, UriKind.Absolute, out allowed))
                return;

            // Only the host is compared. Another scheme or port on the same host stays inside the
            // window.
            if (string.Equals(target.Host, allowed.Host, StringComparison.OrdinalIgnoreCase))
                return; // dentro del sitio: se queda en la ventana

            // The in-window navigation is cancelled before delegating, so the external page never
            // loads here.
            e.Cancel = true;
            // Only the host is logged, never the path or query.
            ShellLog.Write("navegación fuera del sitio, delegada: " + target.Host);

            if (ShellSessionFlow.IsGoogleSignIn(e.Uri))
            {
                IniciarIngresoConGoogle();
                return;
            }

            OpenExternal(e.Uri);
        }

        /// <summary>
        /// Si el ingreso no puede arrancar, abre el sitio en el navegador
        /// del sistema.
        /// </summary>
        private async void IniciarIngresoConGoogle()
        {
            // One instance is created and reused, so its in-progress guard covers repeated clicks.
            if (_signIn == null)
                _signIn = new ShellSignIn(_config, EjecutarEnLaPagina, MostrarAviso);

            // false means the pairing or the system browser failed.
            if (!await _signIn.Comenzar())
            {
                MostrarAviso(null);
                OpenExternal(_config.SiteUrl);
            }
        }

        private Task EjecutarEnLaPagina(string script)
        {
            if (_webView.CoreWebView2 != null)
                return _webView.CoreWebView2.ExecuteScriptAsync(script);
            // If WebView2 is not initialized, the script is dropped and an already-completed task
            // is returned.
            return Task.FromResult<string>(null);
        }

        /// <summary>Muestra el aviso en el título; null o vacío lo restaura.</summary>
        private void MostrarAviso(string texto)
        {
            // Sign-in callbacks can arrive off the UI thread.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(MostrarAviso), texto);
                return;
            }
            Text = string.IsNullOrEmpty(texto) ? WindowTitle : WindowTitle + " — " + texto;
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            var url = _webView.Source == null ? "" : _webView.Source.ToString();
            url = SafeUrlForLog(url);
            ShellLog.Write(e.IsSuccess
                ? "sitio cargado OK: " + url
                : "el sitio NO cargó (" + e.WebErrorStatus + "): " + url);
        }

        private void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Handled stops WebView2 from opening its own popup window.
            e.Handled = true;
            OpenExternal(e.Uri);
        }

        private void OpenExternal(string url)
        {
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps ||
                 uri.Scheme == "pressf8"))
            {
                try
                {
                    System.Diagnostics.Process.Start(url);
                    if (uri.Scheme == "pressf8")
                        ShellLog.Write("esquema pressf8: delegado al puente (vinculación)");
                }
                catch (Exception ex)
                {
                    ShellLog.Write("no se pudo abrir enlace externo (" + uri.Scheme + "): " + ex.Message);
                }
            }
            else
            {
                // uri is null when the URL could not be parsed.
                string scheme = uri == null ? "(ilegible)" : uri.Scheme;
                ShellLog.Write("navegación BLOQUEADA a esquema no web: " + scheme);
            }
        }

        private void OnPinChanged(object sender, EventArgs e)
        {
            TopMost = _pinBox.Checked;
            _config.AlwaysOnTop = _pinBox.Checked;
            SaveConfig();
            ShellLog.Write("siempre visible: " + (_pinBox.Checked ? "activado" : "desactivado"));
        }

        /// <summary>
        /// El registro es la única fuente de verdad del inicio con Windows;
        /// si falla la escritura, se avisa.
        /// </summary>
        private void OnAutostartChanged(object sender, EventArgs e)
        {
            // On failure the checkbox keeps the new state. The registry stays unchanged and is
            // read again at next start.
            if (!Autostart.Set(_autostartBox.Checked, Application.ExecutablePath))
            {
                MessageBox.Show(this, "No se pudo cambiar el inicio con Windows.",
                    WindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            _updateTimer.Stop();

            // RestoreBounds keeps the normal size when the window closes maximized or minimized.
            var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            _config.X = bounds.X;
            _config.Y = bounds.Y;
            _config.W = bounds.Width;
            _config.H = bounds.Height;
            _config.Maximized = WindowState == FormWindowState.Maximized;
            // Saved again on close so it matches the checkbox even if an earlier save failed.
            _config.AlwaysOnTop = _pinBox.Checked;
            SaveConfig();
        }

        private void SaveConfig()
        {
            try
            {
                _config.Save(Program.ConfigPath);
            }
            catch (Exception ex)
            {
                // Un fallo al escribir la geometría no debe impedir cerrar o
                // arrancar la app, pero el soporte necesita verlo al revisar el
                // registro local.
                ShellLog.Write("no se pudo guardar shell.ini: " + ex.Message);
            }
        }

    }
}
