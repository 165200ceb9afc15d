/*
 * Builds the main window from XAML text, wires its buttons and navigation, and keeps the scan rows
 * that the scanner pushes through the IReceptor members. A scan runs on a background thread:
 * Agregar and Actualizar store rows in the per-tab lists of datos under a lock on each list, then
 * queue view changes through the Dispatcher, so controls are touched only on the UI thread.
 * Terminar runs on the UI thread when the worker ends and keeps the Escaner only if the scan
 * finished uncancelled. The summary, saved reports and brand-correction dialog all depend on that
 * kept Escaner. Colors come from named window resources that Tema swaps between two palettes, plus
 * fixed per-level colors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Win32;
using Shapes = System.Windows.Shapes;

namespace Edith
{
    /// <summary>
    /// Ventana principal: arma la ventana desde XamlVentana, muestra las filas del escaneo por
    /// pestaña y el resumen, y atiende los botones. Recibe las filas del Escaner (IReceptor)
    /// desde un hilo de trabajo y las pasa a la vista por el Dispatcher.
    /// </summary>
    public class Principal : IReceptor
    {
        /// <summary>
        /// The window built from the XAML text; every named control below is looked up in it.
        /// </summary>
        public Window Win;

        /// <summary>
        /// Tab keys that hold scan rows; datos gets one list per key. "resumen" is absent, so it
        /// has no row list and rows tagged with it are ignored by Agregar.
        /// </summary>
        private static readonly string[] orden = { "cpu", "ram", "placa", "disco", "bat", "so", "office" };
        /// <summary>
        /// Title and subtitle for every navigation entry, "resumen" included. The constructor
        /// attaches a Checked handler to the element named "nav" plus each key, without a null
        /// check, so every key needs such an element in the XAML.
        /// </summary>
        private static readonly Dictionary<string, string[]> titulos = new Dictionary<string, string[]>
        {
            { "resumen", new[] { "Resumen", "Estado general del equipo, recomendaciones y resumen por componente" } },
            { "cpu", new[] { "Procesador", "Modelo, generación, núcleos y velocidad del procesador" } },
            { "ram", new[] { "Memoria RAM", "Capacidad, módulos, velocidad y configuración de la memoria" } },
            { "placa", new[] { "Placa madre", "Fabricante, modelo, antigüedad y BIOS" } },
            { "disco", new[] { "Almacenamiento", "Discos, tipo, capacidad y estado de salud" } },
            { "bat", new[] { "Batería", "Desgaste, capacidad y cargador" } },
            { "so", new[] { "Sistema operativo", "Windows, activación, actualizaciones y seguridad" } },
            { "office", new[] { "Microsoft Office", "Versión instalada y licencia" } }
        };

        // ----- tema: una marca de color por recurso que nombra el XAML -----
        private static readonly string[] Claves = { "BgVentana", "Texto", "NavTexto", "NavHover", "NavSel", "NavTextoSel", "Acento", "BgLateral", "BordeLateral", "TextoSec", "TextoTenue", "BtnSec", "BtnSecTexto", "Thumb" };
        /// <summary>
        /// Claves, Claro and Oscuro are parallel arrays: entry i of the chosen palette becomes the
        /// brush for resource Claves[i]. All three must keep the same length and order.
        /// </summary>
        private static readonly string[] Claro = { "#F9FAFB", "#111827", "#374151", "#F3F4F6", "#CCFBF1", "#134E4A", "#0F766E", "#FFFFFF", "#E5E7EB", "#4B5563", "#9CA3AF", "#E5E7EB", "#111827", "#D1D5DB" };
        private static readonly string[] Oscuro = { "#111827", "#F3F4F6", "#D1D5DB", "#374151", "#134E4A", "#CCFBF1", "#0D9488", "#1F2937", "#374151", "#9CA3AF", "#6B7280", "#374151", "#F3F4F6", "#4B5563" };
        // texto, fondo y borde de cada nivel (como el CSS del reporte)
        private static readonly Dictionary<string, string[]> Paleta = new Dictionary<string, string[]>
        {
            { "ok", new[] { "#15803D", "#DCFCE7", "#86EFAC" } },
            { "warn", new[] { "#B45309", "#FEF3C7", "#FCD34D" } },
            { "bad", new[] { "#DC2626", "#FEE2E2", "#FCA5A5" } },
            { "info", new[] { "#6B7280", "#F3F4F6", "#E5E7EB" } }
        };
        /// <summary>
        /// Font fallback list for the glyph icons; if the first family is missing, WPF tries the
        /// next.
        /// </summary>
        private const string Iconos = "Segoe Fluent Icons, Segoe MDL2 Assets";

        private readonly Button btnEscanear, btnGuardar, btnReportar, btnAcerca, btnTema;
        private readonly TextBlock txtEquipo, txtAdmin, txtPie, txtSync, txtTitulo, txtSubtitulo, txtEstado, txtSignif;
        private readonly ProgressBar barra;
        private readonly ContentControl contenido, logoLateral;
        private readonly ScrollViewer scrollContenido;
        private readonly RadioButton navresumen;

        // filas del escaneo por pestaña; Informe las lee con lock sobre cada lista
        private readonly Dictionary<string, List<Fila>> datos = orden.ToDictionary(x => x, x => new List<Fila>());
        /// <summary>
        /// One entry per row currently drawn on the open tab, linking the row to its value text and
        /// level dot. Actualizar uses it to repaint a visible row, and AgregarVista uses it to skip
        /// rows already drawn. Mostrar empties it on every tab change.
        /// </summary>
        private readonly List<FilaUI> vista = new List<FilaUI>();
        private StackPanel panelTab, panelGrupo;
        private string tabActual, grupoActual;
        /// <summary>
        /// The cached summary is cleared when a scan starts and when it ends, so it is rebuilt from
        /// the new rows and new Escaner.
        /// </summary>
        private UIElement vistaResumen;  // el resumen se arma una vez por escaneo (Informe consulta WMI)
        private Escaner esc;            // último escaneo completo; null antes de terminar uno
        private string modelo = "";
        private bool escaneando, oscuro;
        /// <summary>
        /// Set on the UI thread and read by the scanner through Cancelado on the worker thread,
        /// hence volatile.
        /// </summary>
        private volatile bool cancelado;
        /// <summary>
        /// The catalog load started in the constructor. Each scan thread joins it before deciding
        /// whether to load the catalog again.
        /// </summary>
        private readonly Thread carga;

        public Principal()
        {
            Win = (Window)XamlReader.Parse(XamlVentana.Texto);
            btnEscanear = (Button)Win.FindName("btnEscanear");
            btnGuardar = (Button)Win.FindName("btnGuardar");
            btnReportar = (Button)Win.FindName("btnReportar");
            btnAcerca = (Button)Win.FindName("btnAcerca");
            btnTema = (Button)Win.FindName("btnTema");
            txtEquipo = (TextBlock)Win.FindName("txtEquipo");
            txtAdmin = (TextBlock)Win.FindName("txtAdmin");
            txtPie = (TextBlock)Win.FindName("txtPie");
            txtSync = (TextBlock)Win.FindName("txtSync");
            txtTitulo = (TextBlock)Win.FindName("txtTitulo");
            txtSubtitulo = (TextBlock)Win.FindName("txtSubtitulo");
            txtEstado = (TextBlock)Win.FindName("txtEstado");
            txtSignif = (TextBlock)Win.FindName("txtSignif");
            barra = (ProgressBar)Win.FindName("barra");
            contenido = (ContentControl)Win.FindName("contenido");
            logoLateral = (ContentControl)Win.FindName("logoLateral");
            scrollContenido = (ScrollViewer)Win.FindName("scrollContenido");
            navresumen = (RadioButton)Win.FindName("navresumen");

            // Must run after the controls are found, since it sets btnTema, and before elements
            // that use theme resources are shown.
            Tema(false);
            logoLateral.Content = Logo();
            txtEquipo.Text = Environment.MachineName;
            txtPie.Text = "v" + Info.Version;
            // If the role check throws, the window reports the non-administrator case.
            bool admin = false;
            try { admin = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator); }
            catch { }
            txtAdmin.Text = admin ? "Ejecutando como administrador." : "Sin permisos de administrador: algunos datos pueden quedar sin leer. Ejecute como administrador para el análisis completo.";
            if (admin) txtAdmin.SetResourceReference(TextBlock.ForegroundProperty, "TextoSec");
            else txtAdmin.Foreground = B(Paleta["warn"][0]);
            btnGuardar.IsEnabled = false;

            btnEscanear.Click += (s, e) => BotonEscanear();
            btnGuardar.Click += (s, e) => Guardar();
            btnReportar.Click += (s, e) => Reportar();
            btnAcerca.Click += (s, e) => MessageBox.Show(Win, "E.D.I.T.H. versión " + Info.Version + "\n\n" + txtSignif.Text + "\n\n" + EstadoCatalogo(),
                "Acerca de E.D.I.T.H.", MessageBoxButton.OK, MessageBoxImage.Information);
            btnTema.Click += (s, e) => Tema(!oscuro);
            // Each handler captures its own id, because the foreach variable is a fresh variable
            // per iteration in current C#.
            foreach (var id in titulos.Keys)
                ((RadioButton)Win.FindName("nav" + id)).Checked += (s, e) => Mostrar(id);
            // Checking the summary entry fires its Checked handler, which calls Mostrar and sets
            // tabActual. A scan started later redraws tabActual, so it must not be null.
            navresumen.IsChecked = true;

            Informe.LimpiarResiduos();
            txtSync.Text = "Consultando el catálogo en línea...";
            // The catalog is loaded off the UI thread; its status text is written back through Ui.
            carga = new Thread(() =>
            {
                Servidor.CargarChips();
                Ui(() => txtSync.Text = EstadoCatalogo());
            }) { IsBackground = true };
            carga.Start();
        }

        // ===================== IReceptor =====================

        public bool Cancelado { get { return cancelado; } }

        public void Agregar(Fila f)
        {
            List<Fila> l;
            // Rows with no tab, or with a tab outside orden, are dropped silently.
            if (f == null || f.Tab == null || !datos.TryGetValue(f.Tab, out l)) return;
            lock (l) l.Add(f);
            // tabActual is checked when the queued action runs, not when it is queued, so a row
            // for a tab the user has since left is only stored. If VistaTab already copied the
            // row, AgregarVista sees it in vista and skips it.
            Ui(() => { if (tabActual == f.Tab) AgregarVista(f); });
        }

        public void Actualizar(string tab, string clave, string val, string nivel)
        {
            List<Fila> l;
            if (tab == null || !datos.TryGetValue(tab, out l)) return;
            Fila f;
            lock (l)
            {
                // Only the first row with the key is changed. Value and level are changed under
                // the same lock Informe and VistaTab use for reading.
                f = l.FirstOrDefault(x => x.Clave == clave);
                if (f == null) return;
                f.Val = val;
                f.Nivel = nivel;
            }
            Ui(() =>
            {
                // A row not on screen is only updated in datos and shows its new value the next
                // time its tab is built. Only the value text and the dot color are repainted.
                var u = vista.FirstOrDefault(x => x.Obj == f);
                if (u == null) return;
                u.Texto.Text = val;
                u.Punto.Fill = B(Pal(nivel)[0]);
            });
        }

        public void Estado(string texto)
        {
            // Even when called on the UI thread, as BotonEscanear does, the text changes
            // asynchronously through the Dispatcher.
            Ui(() => { txtEstado.Text = texto; txtEstado.Visibility = Visibility.Visible; });
        }

        public void Progreso(double valor)
        {
            // The first reported value switches the bar from the indeterminate animation to a
            // fixed fill.
            Ui(() => { barra.IsIndeterminate = false; barra.Value = valor; });
        }

        private void Ui(Action a)
        {
            // BeginInvoke queues without waiting, so the worker never blocks on the UI. Actions
            // queued at the same priority run in the order they were queued.
            Win.Dispatcher.BeginInvoke(a);
        }

        // ===================== Escaneo =====================

        private void BotonEscanear()
        {
            // A second press during a scan only raises the cancel flag. The button stays disabled
            // until Terminar re-enables it when the worker returns.
            if (escaneando)
            {
                cancelado = true;
                btnEscanear.IsEnabled = false;
                Estado("Cancelando el escaneo...");
                return;
            }
            // Lists are cleared in place under their own locks, since Informe and the worker hold
            // references to these same list objects.
            foreach (var l in datos.Values) lock (l) l.Clear();
            esc = null;
            vistaResumen = null;
            escaneando = true;
            cancelado = false;
            btnEscanear.Content = "Cancelar escaneo";
            btnEscanear.Tag = "\uE711";
            btnGuardar.IsEnabled = false;
            barra.IsIndeterminate = true;
            barra.Visibility = Visibility.Visible;
            Estado("Preparando el escaneo...");
            // Redraws the open tab so it shows the "Analizando..." placeholder instead of the old
            // rows.
            Mostrar(tabActual);
            var e = new Escaner();
            new Thread(() =>
            {
                bool completo = false;
                try
                {
                    // espera la carga del inicio para no pedir el catálogo dos veces a la vez
                    carga.Join();
                    // A negative count means the load in the constructor found no catalog, so one
                    // more attempt is made before scanning.
                    if (Servidor.ChipsCargados < 0)
                    {
                        Estado("Consultando el catálogo en línea...");
                        Servidor.CargarChips();
                        Ui(() => txtSync.Text = EstadoCatalogo());
                    }
                    e.Escanear(this);
                    // A scan counts as complete only if it returned normally and no cancellation
                    // was requested meanwhile. An exception shows its message and leaves completo
                    // false.
                    completo = !cancelado;
                }
                catch (Exception ex) { Estado("El escaneo se detuvo: " + ex.Message); }
                // Terminar is queued on every path, so the buttons and progress bar are always
                // restored.
                Ui(() => Terminar(e, completo));
            }) { IsBackground = true }.Start();
        }

        private void Terminar(Escaner e, bool completo)
        {
            escaneando = false;
            vistaResumen = null;
            btnEscanear.Content = "Iniciar escaneo";
            btnEscanear.Tag = "\uE768";
            btnEscanear.IsEnabled = true;
            barra.Visibility = Visibility.Collapsed;
            if (!completo)
            {
                // After a cancelled or failed scan, the partial rows stay in datos and are
                // redrawn, but esc stays null. The summary, saving and reporting therefore stay
                // unavailable.
                Mostrar(tabActual);
                return;
            }
            esc = e;
            string m = ValorDe("placa", "Modelo del equipo");
            // Falls back to the board model when the system model is empty or starts with the
            // not-informed text.
            if (m.Length == 0 || m.StartsWith(Escaner.NoInformado)) m = ValorDe("placa", "Modelo de la placa");
            // A trailing parenthesised part and surrounding spaces are removed. For example,
            // manufacturer "F" and model "M (x)" give "F M".
            modelo = Rx.Rep(e.FabPlacaResumen + " " + m, @"\s*\(.*\)$", "").Trim();
            txtEquipo.Text = Environment.MachineName + (modelo.Length > 0 ? "\n" + modelo : "");
            btnGuardar.IsEnabled = true;
            // If the summary is already checked, setting IsChecked again fires no Checked event,
            // so Mostrar is called directly.
            if (navresumen.IsChecked == true) Mostrar("resumen");
            else navresumen.IsChecked = true;
            txtSync.Text = EstadoCatalogo() + " · Enviando el inventario...";
            // The inventory is sent in the background; only the status line reports whether it
            // succeeded.
            new Thread(() =>
            {
                bool ok = Servidor.EnviarMemorias(e);
                Ui(() => txtSync.Text = EstadoCatalogo() + (ok ? " · Inventario enviado." : " · No se pudo enviar el inventario."));
            }) { IsBackground = true }.Start();
        }

        private string ValorDe(string tab, string prop)
        {
            var l = datos[tab];
            lock (l)
            {
                // Matches on the visible property label, not the key, and returns "" when the row
                // or its value is missing.
                var f = l.FirstOrDefault(x => x.Prop == prop);
                return f != null && f.Val != null ? f.Val : "";
            }
        }

        private static string EstadoCatalogo()
        {
            int n = Servidor.ChipsCargados;
            // A negative count means the catalog was not loaded, and detection then relies on
            // local data only.
            return n >= 0 ? "Catálogo en línea: " + n + " chips conocidos" : "Sin conexión con el servidor: se usa solo la detección local";
        }

        private Informe NuevoInforme()
        {
            // Passes the live lists, not copies; Informe reads each one under its lock.
            return new Informe(datos, esc, orden, titulos);
        }

        // ===================== Vistas =====================

        private void Mostrar(string tab)
        {
            // tabActual changes before the view is built, so rows queued from now on are routed to
            // the new tab.
            tabActual = tab;
            vista.Clear();
            // With panelTab null, AgregarVista ignores incoming rows while the summary is shown.
            panelTab = null;
            txtTitulo.Text = titulos[tab][0];
            txtSubtitulo.Text = titulos[tab][1];
            // The summary is built once per scan and reused. Any exception while building a view
            // replaces the content with its message instead of reaching the caller.
            try { contenido.Content = tab == "resumen" ? vistaResumen ?? (vistaResumen = VistaResumen()) : VistaTab(tab); }
            catch (Exception ex) { contenido.Content = Tx("No se pudo mostrar esta sección: " + ex.Message, 14, "TextoSec"); }
            scrollContenido.ScrollToTop();
        }

        private UIElement VistaTab(string tab)
        {
            panelTab = new StackPanel();
            panelGrupo = null;
            List<Fila> copia;
            var l = datos[tab];
            // Copies the list under the lock so the worker can keep adding rows while the view is
            // built.
            lock (l) copia = l.ToList();
            if (copia.Count == 0)
                panelTab.Children.Add(Tx(escaneando ? "Analizando..." : esc != null ? "El escaneo no encontró datos para esta sección." : "Sin datos todavía. Presione «Iniciar escaneo» para analizar el equipo.", 14, "TextoSec"));
            foreach (var f in copia) AgregarVista(f);
            return panelTab;
        }

        /// <summary>Agrega una fila a la pestaña en pantalla; un grupo nuevo abre otra caja.</summary>
        private void AgregarVista(Fila f)
        {
            // Skips rows when no tab panel is open and rows already drawn, which covers a row that
            // arrives both in the VistaTab copy and in a queued Agregar callback.
            if (panelTab == null || vista.Any(x => x.Obj == f)) return;
            // The first real row removes the placeholder text added by VistaTab.
            if (vista.Count == 0) panelTab.Children.Clear();
            // Only consecutive rows share a box. For example, groups A, B, A produce three boxes.
            if (panelGrupo == null || f.Grupo != grupoActual)
            {
                grupoActual = f.Grupo;
                panelGrupo = new StackPanel();
                string def;
                Escaner.GrupoDefecto.TryGetValue(f.Tab, out def);
                // The header is omitted when the group is the tab's default one; tabs with no
                // default entry always show the header.
                if (f.Grupo != def)
                {
                    var cab = Tx(f.Grupo, 14, "Acento", true);
                    cab.Margin = new Thickness(0, 0, 0, 6);
                    panelGrupo.Children.Add(cab);
                }
                panelTab.Children.Add(Caja(panelGrupo));
            }
            var g = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            // Columns are the level dot, a fixed 280-pixel property label, and the value taking
            // the remaining width.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            var punto = new Shapes.Ellipse { Width = 8, Height = 8, Fill = B(Pal(f.Nivel)[0]), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 7, 0, 0) };
            var prop = Tx(f.Prop, 14, "TextoSec");
            var val = Tx(f.Val, 14);
            prop.Margin = new Thickness(0, 0, 12, 0);
            Grid.SetColumn(prop, 1);
            Grid.SetColumn(val, 2);
            g.Children.Add(punto);
            g.Children.Add(prop);
            g.Children.Add(val);
            panelGrupo.Children.Add(g);
            vista.Add(new FilaUI { Obj = f, Texto = val, Punto = punto });
        }

        /// <summary>Estado general, evaluación, recomendaciones y tarjetas, como el resumen del reporte.</summary>
        private UIElement VistaResumen()
        {
            var p = new StackPanel();
            // Before the first complete scan the summary is just a notice, since Informe needs
            // esc.
            if (esc == null)
            {
                p.Children.Add(Caja(Tx(escaneando ? "Escaneo en curso: el resumen aparecerá al terminar."
                    : "Todavía no se analizó este equipo. Presione «Iniciar escaneo» para ver su estado, las recomendaciones y el resumen por componente.", 14, "TextoSec")));
                return p;
            }
            var inf = NuevoInforme();
            var ev = inf.Evaluar();
            var rec = inf.Recomendar(ev);
            var tarjetas = inf.Tarjetas();

            // --- estado general ---
            string n, icono, titulo, txt;
            // Overall state follows the most urgent recommendation: any priority 1 gives "bad",
            // otherwise any priority 2 gives "warn", otherwise "ok".
            if (rec.Any(x => x.Prioridad == 1)) { n = "bad"; icono = "\uE783"; titulo = "Requiere atención"; txt = "Se encontraron problemas que conviene resolver pronto para evitar fallas, lentitud o riesgos de seguridad."; }
            else if (rec.Any(x => x.Prioridad == 2)) { n = "warn"; icono = "\uE7BA"; titulo = "Requiere algunas acciones"; txt = "El equipo funciona, pero hay puntos que conviene atender para mantener su rendimiento y seguridad."; }
            else { n = "ok"; icono = "\uE930"; titulo = "En buen estado"; txt = "No se encontraron problemas importantes. Se recomienda mantener las actualizaciones al día."; }
            var c = Pal(n);
            // Cards at "bad" or "warn" are counted together; cards at "info" or any other level
            // count in neither chip.
            int buenas = tarjetas.Count(x => x.Nivel == "ok"), revisar = tarjetas.Count(x => x.Nivel == "warn" || x.Nivel == "bad");
            var chips = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            chips.Children.Add(Chip(buenas + " en buen estado", "ok"));
            // The review chip appears only when at least one card needs attention.
            if (revisar > 0) chips.Children.Add(Chip(revisar + " por revisar", "warn"));
            var ic = new TextBlock { Text = icono, FontFamily = new FontFamily(Iconos), FontSize = 30, Foreground = B(c[0]), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
            var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textos.Children.Add(Tx(titulo, 18, c[0], true));
            textos.Children.Add(Tx(txt, 13, "#4B5563"));
            var dp = new DockPanel();
            DockPanel.SetDock(ic, Dock.Left);
            DockPanel.SetDock(chips, Dock.Right);
            dp.Children.Add(ic);
            dp.Children.Add(chips);
            // DockPanel's last child fills the remaining space, so the text block is added after
            // the docked icon and chips.
            dp.Children.Add(textos);
            p.Children.Add(new Border { Background = B(c[1]), BorderBrush = B(c[2]), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 14, 18, 14), Margin = new Thickness(0, 0, 10, 4), Child = dp });

            // --- ¿es suficiente? ---
            p.Children.Add(Seccion("¿Es suficiente para el uso diario?"));
            var perf = new UniformGrid { Columns = 3 };
            foreach (var par in new[] { new[] { "ram", "Memoria RAM" }, new[] { "disco", "Disco" }, new[] { "cpu", "Procesador" } })
            {
                // The evaluation must contain "ram", "disco" and "cpu"; a missing key throws, and
                // Mostrar then shows the error text.
                var d = ev[par[0]];
                var cd = Pal(d.Nivel);
                // The bar has three segments. For example, "warn" colors two in the level color
                // and leaves the third in the theme's BtnSec color, while "info" colors none.
                int seg = d.Nivel == "ok" ? 3 : d.Nivel == "warn" ? 2 : d.Nivel == "bad" ? 1 : 0;
                var s = new StackPanel();
                s.Children.Add(Tx(par[1].ToUpper(), 11, "TextoSec", true));
                var v = Tx(d.Titulo + " · " + d.Valor, 15, cd[0], true);
                v.Margin = new Thickness(0, 4, 0, 4);
                s.Children.Add(v);
                var segmentos = new UniformGrid { Columns = 3, Margin = new Thickness(0, 2, 0, 8) };
                for (int j = 1; j <= 3; j++)
                {
                    var b = new Border { Height = 6, CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 0, 3, 0) };
                    if (j <= seg) b.Background = B(cd[0]);
                    else b.SetResourceReference(Border.BackgroundProperty, "BtnSec");
                    segmentos.Children.Add(b);
                }
                s.Children.Add(segmentos);
                s.Children.Add(Tx(d.Detalle, 13, "TextoSec"));
                perf.Children.Add(Caja(s));
            }
            p.Children.Add(perf);

            // --- recomendaciones ---
            p.Children.Add(Seccion("Recomendaciones"));
            var lista = new StackPanel();
            // With no recommendations a single row with a check mark and no chip is shown.
            if (rec.Count == 0) lista.Children.Add(FilaRec("✓", "Sin acciones pendientes", "Mantener Windows, Office y el antivirus actualizados.", null));
            for (int i = 0; i < rec.Count; i++)
                lista.Children.Add(FilaRec((i + 1).ToString(), rec[i].Titulo, rec[i].Detalle,
                    rec[i].Prioridad == 1 ? Chip("Urgente", "bad") : rec[i].Prioridad == 2 ? Chip("Recomendado", "warn") : Chip("Sugerido", "ok")));
            p.Children.Add(Caja(lista));

            // --- resumen por componente ---
            p.Children.Add(Seccion("Resumen por componente"));
            var grilla = new UniformGrid { Columns = 2 };
            foreach (var t in tarjetas)
            {
                var s = new StackPanel();
                var cab = new DockPanel();
                var ch = Chip(t.Chip, t.Nivel);
                DockPanel.SetDock(ch, Dock.Right);
                cab.Children.Add(ch);
                // A null title is shown as empty rather than failing on ToUpper.
                var tt = Tx((t.Titulo ?? "").ToUpper(), 11, "TextoSec", true);
                tt.VerticalAlignment = VerticalAlignment.Center;
                cab.Children.Add(tt);
                s.Children.Add(cab);
                var pr = Tx(t.Principal, 14, null, true);
                pr.Margin = new Thickness(0, 6, 0, 2);
                s.Children.Add(pr);
                s.Children.Add(Tx(t.Detalle, 13, "TextoSec"));
                grilla.Children.Add(Caja(s));
            }
            p.Children.Add(grilla);
            return p;
        }

        private UIElement FilaRec(string num, string titulo, string detalle, Border chip)
        {
            var dp = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
            var nro = new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 12, 0),
                Child = new TextBlock { Text = num, Foreground = Brushes.White, FontSize = 12, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            // The number disc uses the theme accent resource, so it follows theme changes.
            nro.SetResourceReference(Border.BackgroundProperty, "Acento");
            DockPanel.SetDock(nro, Dock.Left);
            dp.Children.Add(nro);
            // The chip is optional. Docked right, it must be added before the text stack, which
            // fills what is left.
            if (chip != null)
            {
                chip.VerticalAlignment = VerticalAlignment.Top;
                DockPanel.SetDock(chip, Dock.Right);
                dp.Children.Add(chip);
            }
            var s = new StackPanel();
            s.Children.Add(Tx(titulo, 14, null, true));
            s.Children.Add(Tx(detalle, 13, "TextoSec"));
            dp.Children.Add(s);
            return dp;
        }

        // ----- piezas de la vista -----

        private static SolidColorBrush B(string hex)
        {
            // Accepts any color string ColorConverter understands and throws on others. Freezing
            // makes the brush immutable, so it can be shared between elements.
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        private static string[] Pal(string nivel)
        {
            string[] c;
            // Null or unknown levels fall back to the "info" colors. Index 0 is text, 1 background
            // and 2 border.
            return Paleta.TryGetValue(nivel ?? "", out c) ? c : Paleta["info"];
        }

        /// <summary>Texto con color fijo ("#RRGGBB") o tomado de un recurso del tema.</summary>
        private static TextBlock Tx(string texto, double tam = 14, string color = null, bool negrita = false)
        {
            var t = new TextBlock { Text = texto ?? "", FontSize = tam, TextWrapping = TextWrapping.Wrap };
            if (negrita) t.FontWeight = FontWeights.SemiBold;
            // A "#" color is fixed; any other string is a resource key looked up dynamically, so
            // the text recolors when Tema replaces the resource. Null keeps the inherited color.
            if (color != null && color.StartsWith("#")) t.Foreground = B(color);
            else if (color != null) t.SetResourceReference(TextBlock.ForegroundProperty, color);
            return t;
        }

        private static TextBlock Seccion(string texto)
        {
            var t = Tx(texto, 17, null, true);
            t.Margin = new Thickness(0, 18, 0, 10);
            return t;
        }

        private static Border Caja(UIElement hijo)
        {
            var b = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 10, 10), Child = hijo };
            // Both colors are theme resources, so every box follows a theme switch.
            b.SetResourceReference(Border.BackgroundProperty, "BgLateral");
            b.SetResourceReference(Border.BorderBrushProperty, "BordeLateral");
            return b;
        }

        private static Border Chip(string texto, string nivel)
        {
            var c = Pal(nivel);
            // Chips use the fixed level colors and never wrap, so a long label widens the chip
            // instead.
            var t = Tx(texto, 12, c[0], true);
            t.TextWrapping = TextWrapping.NoWrap;
            return new Border { Background = B(c[1]), CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Child = t };
        }

        /// <summary>El logo del reporte (LogoSvg de Informe) dibujado con figuras de WPF.</summary>
        private static UIElement Logo()
        {
            const string o = "#134E4A";
            // Shapes are laid out on a 76 by 76 canvas, and the Viewbox scales them to whatever
            // size the host control gives.
            var c = new Canvas { Width = 76, Height = 76 };
            // A zero thickness draws the shape without an outline, and a null fill leaves only the
            // outline.
            Action<Geometry, string, double> fig = (g, relleno, grosor) => c.Children.Add(new Shapes.Path
            {
                Data = g, Fill = relleno != null ? B(relleno) : null, Stroke = grosor > 0 ? B(o) : null, StrokeThickness = grosor,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
            });
            Func<double, double, double, double, double, Geometry> r = (x, y, w, h, rx) => new RectangleGeometry(new Rect(x, y, w, h), rx, rx);
            fig(r(32, 9, 12, 9, 4), o, 0);
            fig(r(7, 32, 9, 17, 4.5), o, 0);
            fig(r(60, 32, 9, 17, 4.5), o, 0);
            fig(new EllipseGeometry(new Point(38, 41), 25, 25), "#CCFBF1", 3.2);
            fig(r(20, 29, 36, 19, 9.5), "#FFFFFF", 3);
            fig(r(29.5, 33, 4.5, 11, 2.25), o, 0);
            fig(r(42, 33, 4.5, 11, 2.25), o, 0);
            fig(Geometry.Parse("M33 55Q38 59.5 43 55"), null, 2.8);
            return new Viewbox { Child = c };
        }

        // ===================== Tema =====================

        private void Tema(bool osc)
        {
            oscuro = osc;
            var col = osc ? Oscuro : Claro;
            // Replacing each resource entry updates every element bound with SetResourceReference.
            // Fixed level colors and brushes already copied elsewhere do not change.
            for (int i = 0; i < Claves.Length; i++) Win.Resources[Claves[i]] = B(col[i]);
            btnTema.Content = osc ? "Modo claro" : "Modo oscuro";
            btnTema.Tag = osc ? "\uE706" : "\uE708";
            // barra de título oscura (DWMWA_USE_IMMERSIVE_DARK_MODE); no existe fuera de Windows 10/11
            try
            {
                var h = new WindowInteropHelper(Win).Handle;
                int v = osc ? 1 : 0;
                // The first call, from the constructor, runs before the window has a handle, so
                // only the resources change then. The result and any exception from the native
                // call are ignored.
                if (h != IntPtr.Zero) Nativo.DwmSetWindowAttribute(h, 20, ref v, 4);
            }
            catch { }
        }

        // ===================== Guardar reporte =====================

        private void Guardar()
        {
            // Saving needs a complete scan; the button is disabled otherwise, but this check also
            // covers a direct call.
            if (esc == null) return;
            var dlg = new SaveFileDialog
            {
                Title = "Guardar reporte",
                Filter = "Reporte PDF (*.pdf)|*.pdf|Página web HTML (*.html)|*.html|Texto (*.txt)|*.txt",
                FileName = "Reporte EDITH " + Environment.MachineName + " " + DateTime.Now.ToString("yyyy-MM-dd")
            };
            if (dlg.ShowDialog(Win) != true) return;
            // The extension decides the format: ".txt" gives text, ".html" or ".htm" gives HTML,
            // and anything else, ".pdf" included, goes through PDF creation.
            string ruta = dlg.FileName, ext = Path.GetExtension(ruta).ToLowerInvariant();
            try
            {
                var inf = NuevoInforme();
                if (ext == ".txt") { Escribir(ruta, inf.Texto(Info.Version, Info.Empresa)); return; }
                string html = inf.Html(Info.Version, Info.Empresa);
                if (ext == ".html" || ext == ".htm") { Escribir(ruta, html); return; }
                // Only the PDF path is asynchronous. The button stays disabled until PdfTerminado
                // runs, so a second PDF cannot start meanwhile.
                btnGuardar.IsEnabled = false;
                Estado("Generando el PDF...");
                new Thread(() =>
                {
                    bool ok = false;
                    // Any exception from PDF creation is treated like a false result.
                    try { ok = Informe.CrearPdf(html, ruta); }
                    catch { }
                    Ui(() => PdfTerminado(ok, html, ruta));
                }) { IsBackground = true }.Start();
            }
            catch (Exception ex) { Aviso("No se pudo guardar el reporte:\n\n" + ex.Message, MessageBoxImage.Warning); }
        }

        private void PdfTerminado(bool ok, string html, string ruta)
        {
            // A scan started while the PDF was being made clears esc, so the button is re-enabled
            // only if a finished scan exists and none is running.
            btnGuardar.IsEnabled = esc != null && !escaneando;
            if (ok) { Guardado(ruta); return; }
            if (MessageBox.Show(Win, "No se pudo crear el PDF: Microsoft Edge no está instalado o falló al generarlo.\n\n¿Desea guardar el reporte como HTML? Se puede abrir en el navegador e imprimir desde allí.",
                    "Guardar reporte", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                Estado("No se guardó el reporte.");
                return;
            }
            // The fallback writes the already built HTML next to the requested path, with its
            // extension changed to ".html".
            try { Escribir(Path.ChangeExtension(ruta, ".html"), html); }
            catch (Exception ex) { Aviso("No se pudo guardar el reporte:\n\n" + ex.Message, MessageBoxImage.Warning); }
        }

        private void Escribir(string ruta, string texto)
        {
            // UTF8Encoding(true) writes a byte order mark, so the file is recognized as UTF-8 when
            // opened.
            File.WriteAllText(ruta, texto, new UTF8Encoding(true));
            Guardado(ruta);
        }

        private void Guardado(string ruta)
        {
            Estado("Reporte guardado.");
            Aviso("Reporte guardado en:\n" + ruta, MessageBoxImage.Information);
        }

        private void Aviso(string texto, MessageBoxImage icono)
        {
            MessageBox.Show(Win, texto, "E.D.I.T.H.", MessageBoxButton.OK, icono);
        }

        // ===================== Reportar marca =====================

        private void Reportar()
        {
            if (esc == null)
            {
                Aviso("Para reportar una marca primero hay que escanear el equipo.", MessageBoxImage.Information);
                return;
            }
            var cbo = new ComboBox();
            // Each list item keeps its module or disk object in Tag, and the send handler reads
            // the kind and fields from it.
            foreach (var m in esc.ModulosRam)
                cbo.Items.Add(new ComboBoxItem { Tag = m, Content = "Memoria: " + Nd(m.Parte) + " · " + m.Gb.ToString("0.#") + " GB" + (m.Soldado ? " (soldada)" : "") + " · detectada: " + Nd(m.Marca) });
            foreach (var d in esc.Discos.Where(x => !x.Externo))
                cbo.Items.Add(new ComboBoxItem { Tag = d, Content = "Disco: " + Nd(d.Modelo) + " · " + (d.Cap ?? d.GB.ToString("0") + " GB") + " · detectada: " + Nd(d.Marca) });
            // With no RAM modules and no internal disks, there is nothing to offer and no dialog
            // opens.
            if (cbo.Items.Count == 0)
            {
                Aviso("No se detectaron módulos de memoria ni discos internos para reportar.", MessageBoxImage.Information);
                return;
            }
            cbo.SelectedIndex = 0;
            var marca = new TextBox();
            var coment = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 64, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var clave = new PasswordBox();
            var msg = Tx("", 13);
            var enviar = new Button { Content = "Enviar reporte", Tag = "\uE724", Style = (Style)Win.FindResource("Btn"), Margin = new Thickness(0, 6, 0, 8) };
            var p = new StackPanel { Margin = new Thickness(20) };
            var intro = Tx("Si la marca detectada de un módulo de memoria o de un disco no es la correcta, indique la verdadera. El reporte se revisa antes de corregir el catálogo.", 13, "TextoSec");
            intro.Margin = new Thickness(0, 0, 0, 12);
            p.Children.Add(intro);
            foreach (var par in new[] { Tuple.Create("Módulo o disco", (Control)cbo), Tuple.Create("Marca correcta", (Control)marca), Tuple.Create("Comentario (opcional)", (Control)coment), Tuple.Create("Clave de técnico", (Control)clave) })
            {
                p.Children.Add(Tx(par.Item1, 12, "TextoSec"));
                par.Item2.Margin = new Thickness(0, 3, 0, 10);
                par.Item2.Padding = new Thickness(4, 3, 4, 3);
                p.Children.Add(par.Item2);
            }
            p.Children.Add(enviar);
            p.Children.Add(msg);
            var w = new Window
            {
                Title = "Reportar una corrección de marca", Owner = Win, Width = 560, SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
                FontFamily = Win.FontFamily, FontSize = 14, Content = p
            };
            // The dialog has its own resources, so the theme brushes and "BtnAlto" are copied in
            // for the "Btn" style and theme references to resolve. The dialog is modal, so the
            // theme cannot change while it is open.
            foreach (var k in Claves.Concat(new[] { "BtnAlto" })) w.Resources[k] = Win.Resources[k];
            w.SetResourceReference(Control.BackgroundProperty, "BgVentana");
            w.SetResourceReference(Control.ForegroundProperty, "Texto");
            // Messages in the dialog use the fixed level colors.
            Action<string, string> aviso = (t, nivel) => { msg.Text = t; msg.Foreground = B(Pal(nivel)[0]); };
            enviar.Click += (s, e) =>
            {
                var it = cbo.SelectedItem as ComboBoxItem;
                string mc = marca.Text.Trim(), cl = clave.Password.Trim(), com = coment.Text.Trim();
                // Checks run in this order, and each failure shows one message and focuses the
                // field to fix.
                if (it == null) { aviso("Elija el módulo o el disco.", "bad"); return; }
                if (mc.Length == 0) { aviso("Escriba la marca correcta.", "bad"); marca.Focus(); return; }
                if (cl.Length == 0) { aviso("Escriba la clave de técnico.", "bad"); clave.Focus(); return; }
                // Tag is either a module or a disk. Fields that only modules have, such as the
                // BIOS brand and soldered flag, default to empty or false for disks.
                var m = it.Tag as InfoModulo;
                var d = it.Tag as InfoDisco;
                string clase = m != null ? "memoria" : "disco", parte = m != null ? m.Parte : d.Modelo, detecto = m != null ? m.Marca : d.Marca;
                string bios = m != null ? m.MarcaBios : "", equipo = modelo.Length > 0 ? modelo : Environment.MachineName;
                double gb = m != null ? m.Gb : d.GB;
                bool soldado = m != null && m.Soldado;
                enviar.IsEnabled = false;
                aviso("Enviando el reporte...", "info");
                new Thread(() =>
                {
                    string error = null;
                    // InvalidOperationException messages are shown as they are; any other
                    // exception gets a generic prefix.
                    try { Servidor.Reportar(clase, equipo, parte ?? "", gb, soldado, detecto ?? "", bios ?? "", mc, com, cl); }
                    catch (InvalidOperationException ex) { error = ex.Message; }
                    catch (Exception ex) { error = "No se pudo enviar el reporte: " + ex.Message; }
                    // The result is posted to the dialog's Dispatcher, which is the same UI thread
                    // as the main window. The button is re-enabled after each attempt so the user
                    // can retry.
                    w.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        enviar.IsEnabled = true;
                        if (error != null) aviso(error, "bad");
                        else aviso("Reporte enviado. Gracias por la corrección.", "ok");
                    }));
                }) { IsBackground = true }.Start();
            };
            // ShowDialog blocks the main window until the dialog closes; sending can continue
            // after that on its background thread.
            w.ShowDialog();
        }

        private static string Nd(string s)
        {
            // Blank or whitespace-only text becomes "sin dato"; other text is trimmed.
            return string.IsNullOrWhiteSpace(s) ? "sin dato" : s.Trim();
        }
    }
}
