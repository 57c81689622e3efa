/*
 * These xUnit tests drive the monitor's main window the way a user would. Iniciar runs Form1 with
 * its own message loop on an STA thread. The test thread then reads controls, private fields and
 * the day's log file through Invoke or reflection, and it answers modal dialogs by finding them by
 * title in Application.OpenForms. Actions that open a modal dialog are posted with BeginInvoke so
 * the test thread stays free to answer it. The constructor and Dispose stop the player processes,
 * delete the log folder and remove the Run registry value, so each test starts from the same
 * state.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// El Windows Forms de Mono quiere un solo hilo de interfaz a la vez
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Monitor_Sistema_Tandas.Tests
{
    // Cada prueba inicia Form1 como Program.Main, en su propio hilo STA, y la maneja como un usuario
    public class PruebasMonitor : IDisposable
    {
        /// <summary>
        /// The password typed into the "Contraseña Requerida" dialogs to clear the history, close
        /// the window or exit from the tray.
        /// </summary>
        private const string Contraseña = "CHANGE_ME_PASSWORD";
        private const string ClaveRun = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private static readonly string DirectorioLogs = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Logs");
        /// <summary>
        /// This file is named from today's date, so every test expects the form to write to the
        /// file for the day it runs on.
        /// </summary>
        private static readonly string LogDeHoy = Path.Combine(DirectorioLogs, $"monitor_log_{DateTime.Now:yyyy-MM-dd}.txt");

        private Form1 form;
        private Thread hiloInterfaz;
        /// <summary>
        /// The last dialog Responder answered, so a later call waits for a new dialog with the same
        /// title instead of picking the old one again.
        /// </summary>
        private Form ultimoDialogo;

        public PruebasMonitor()
        {
            // xUnit builds a new instance for each test, so each test starts with no players
            // running and no log folder.
            DetenerReproductores();
            if (Directory.Exists(DirectorioLogs)) Directory.Delete(DirectorioLogs, true);
        }

        public void Dispose()
        {
            // Dispose and ExitThread are posted to the interface thread because only that thread
            // may touch the form. The test then waits up to 10 seconds for the message loop to
            // end.
            if (hiloInterfaz.IsAlive)
            {
                form.BeginInvoke((Action)(() => { form.Dispose(); Application.ExitThread(); }));
                hiloInterfaz.Join(10000);
            }
            DetenerReproductores();
            if (Directory.Exists(DirectorioLogs)) Directory.Delete(DirectorioLogs, true);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ClaveRun, true))
            {
                // Passing false means a missing value does not throw, so tests that never set the
                // value can still clean up.
                key.DeleteValue("MonitorSistemaTandas", false);
            }
        }

        [Fact]
        public void AlIniciarCargaUnaVezYVaALaBandeja()
        {
            Iniciar();

            // Single checks that the start entry is written exactly once, not once per load step.
            Assert.Single(Log(), l => l.EndsWith(" - Sistema de monitoreo iniciado"));
            Assert.True(EnInterfaz(() => Campo<System.Windows.Forms.Timer>("monitorTimer").Enabled));
            Assert.True(EnInterfaz(() => IconoBandeja().Visible));
            Assert.False(EnInterfaz(() => form.ShowInTaskbar));
        }

        [Fact]
        public void IniciaLosReproductoresDetenidosYLosMuestraEnEjecucion()
        {
            Iniciar();
            // Each row is name|state|path, as Filas builds it. Both players show as stopped before
            // the monitor starts them.
            Assert.Equal(new[] { "reproductorex|Detenido|C:\\EXITOSA\\reproductorex.exe", "reproductork|Detenido|C:\\karibeña\\reproductork.exe" }, Filas("lvProcesos"));

            Esperar(() => Filas("lvHistorial").Count(f => f.EndsWith("|Iniciado|Detectado en ejecución")) == 2);

            Assert.Contains(Log(), l => l.EndsWith(" - Proceso reproductorex iniciado automáticamente"));
            Assert.Contains(Log(), l => l.EndsWith(" - Proceso reproductork iniciado automáticamente"));
            Assert.Equal(new[] { "reproductorex|En Ejecución|C:\\EXITOSA\\reproductorex.exe", "reproductork|En Ejecución|C:\\karibeña\\reproductork.exe" }, Filas("lvProcesos"));
            // The first row's state subitem is drawn in green while that player is running.
            Assert.Equal(Color.Green, EnInterfaz(() => Buscar<ListView>("lvProcesos").Items[0].SubItems[1].ForeColor));
            Assert.NotEmpty(Process.GetProcessesByName("reproductork"));
        }

        [Fact]
        public void UnReproductorSinArchivoDaError()
        {
            string ruta = "/karibeña/reproductork.exe";
            // Moving the executable aside makes the start fail. The finally block puts it back so
            // later tests can still launch it.
            File.Move(ruta, ruta + ".oculto");
            try
            {
                Iniciar();
                Esperar(() => Filas("lvHistorial").Any(f => f.Contains("|reproductork|Error|Error al iniciar: ")));
                Assert.Contains(Log(), l => l.Contains(" - Error al iniciar reproductork: "));
            }
            finally
            {
                File.Move(ruta + ".oculto", ruta);
            }
        }

        [Fact]
        public void ReiniciaUnReproductorQueSeCerro()
        {
            Iniciar();
            Esperar(() => Filas("lvHistorial").Any(f => f.EndsWith("|reproductorex|Iniciado|Detectado en ejecución")));

            // Single also checks that the monitor started exactly one instance of this player.
            Process.GetProcessesByName("reproductorex").Single().Kill();

            Esperar(() => Filas("lvHistorial").Any(f => f.EndsWith("|reproductorex|Reiniciado|Reiniciado automáticamente")));
            Assert.Contains(Filas("lvHistorial"), f => f.EndsWith("|reproductorex|Cerrado|Cerrado por el usuario o por error"));
            Assert.Contains(Log(), l => l.EndsWith(" - El proceso reproductorex fue cerrado"));
            Assert.Contains(Log(), l => l.EndsWith(" - Proceso reproductorex reiniciado automáticamente"));
            Assert.NotEmpty(Process.GetProcessesByName("reproductorex"));
        }

        [Fact]
        public void EscribeElLogDelDiaJuntoAlEjecutable()
        {
            Directory.CreateDirectory(DirectorioLogs);
            // This line written before start-up must remain as the first line, which shows that
            // the log is appended to and not overwritten.
            File.WriteAllText(LogDeHoy, "2026-01-01 00:00:00 - Línea anterior" + Environment.NewLine);

            Iniciar();

            string[] lineas = Log();
            Assert.Equal("2026-01-01 00:00:00 - Línea anterior", lineas[0]);
            Assert.Matches(new Regex(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} - Sistema de monitoreo iniciado$"), lineas[1]);
        }

        [Fact]
        public void CargaLasUltimas100LineasDelHistorialDeLaMasNueva()
        {
            Directory.CreateDirectory(DirectorioLogs);
            string anterior = Path.Combine(DirectorioLogs, "monitor_log_2026-12-01.txt");
            File.WriteAllLines(anterior, new[] { "2026-12-01 08:00:00 - Sistema de monitoreo iniciado" }
                .Concat(Enumerable.Repeat("2026-12-01 09:00:00 - Error al iniciar reproductork: falta", 99)));
            // The older file's write time is set to the past, so the newer file is the newest one
            // when files are ranked by write time.
            File.SetLastWriteTime(anterior, new DateTime(2026, 12, 1));
            File.WriteAllLines(Path.Combine(DirectorioLogs, "monitor_log_2026-12-02.txt"), new[] {
                "2026-12-02 10:00:00 - El proceso reproductorex fue cerrado",
                "2026-12-02 10:00:01 - Proceso reproductorex reiniciado automáticamente" });

            Iniciar();

            string[] filas = Filas("lvHistorial");
            // The newer file gives 2 lines and the last 98 of the older file's 100 lines give the
            // rest, which makes 100. This drops the older file's first line, as checked below. Row
            // 0 is this run's start entry.
            Assert.Equal(101, filas.Length); // 100 del historial y el inicio de esta ejecución
            // Log text is split into columns. "reiniciado automáticamente" maps to Reiniciado,
            // "fue cerrado" to Cerrado and "Error al iniciar" to Error, and the process name is
            // taken from the message.
            Assert.Equal("2026-12-02 10:00:01|reproductorex|Reiniciado|Proceso reproductorex reiniciado automáticamente", filas[1]);
            Assert.Equal("2026-12-02 10:00:00|reproductorex|Cerrado|El proceso reproductorex fue cerrado", filas[2]);
            Assert.Equal("2026-12-01 09:00:00|reproductork|Error|Error al iniciar reproductork: falta", filas[3]);
            Assert.DoesNotContain(filas, f => f.StartsWith("2026-12-01 08:00:00"));
        }

        [Fact]
        public void LimpiaElHistorialConLaContraseña()
        {
            Directory.CreateDirectory(DirectorioLogs);
            File.WriteAllText(Path.Combine(DirectorioLogs, "monitor_log_2026-12-01.txt"), "2026-12-01 08:00:00 - Sistema de monitoreo iniciado");
            Iniciar();
            PulsarBoton("btnLimpiarHistorial");
            // Clearing asks for the password, then for confirmation, then shows an information
            // message, and the dialogs are answered in that order.
            ResponderContraseña(Contraseña);
            ResponderMensaje("Confirmar limpieza del historial", "Yes");
            ResponderMensaje("Información", "OK");

            // Both the older log and today's log are moved to Backup, and a new log for today
            // holds only the clearing entry.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(DirectorioLogs, "Backup"), "monitor_log_*.txt.bak.*").Length);
            Assert.Single(Directory.GetFiles(DirectorioLogs));
            Assert.EndsWith(" - Historial limpiado por el usuario", Assert.Single(Log()));
            Assert.EndsWith("|Sistema|Info|Historial limpiado por el usuario", Assert.Single(Filas("lvHistorial")));
        }

        [Fact]
        public void SinLaContraseñaNoLimpiaElHistorial()
        {
            Iniciar();

            PulsarBoton("btnLimpiarHistorial");
            ResponderContraseña("incorrecta");
            PulsarBoton("btnLimpiarHistorial");
            // The second attempt is cancelled by closing the dialog. Between the two attempts
            // nothing is written, backed up or ended.
            Responder("Contraseña Requerida", d => d.Close());

            Assert.Single(Log());
            Assert.Single(Filas("lvHistorial"));
            Assert.False(Directory.Exists(Path.Combine(DirectorioLogs, "Backup")));
            Assert.True(hiloInterfaz.IsAlive);
        }

        [Fact]
        public void CerrarLaVentanaPideLaContraseña()
        {
            Iniciar();

            // Close goes through BeginInvoke because the closing handler shows a modal password
            // dialog, and Invoke would block the test thread until that dialog is answered.
            form.BeginInvoke((Action)form.Close);
            ResponderContraseña("incorrecta");
            // A wrong password cancels the close and minimizes the window instead.
            Esperar(() => EnInterfaz(() => form.WindowState) == FormWindowState.Minimized);
            Assert.True(hiloInterfaz.IsAlive);

            form.BeginInvoke((Action)form.Close);
            ResponderContraseña(Contraseña);
            ResponderMensaje("Confirmar cierre", "Yes");
            // Join returning true shows that the message loop ended after the confirmed close.
            Assert.True(hiloInterfaz.Join(10000));
        }

        [Fact]
        public void ElIconoDeLaBandejaMuestraYCierraLaVentana()
        {
            Iniciar();
            NotifyIcon icono = EnInterfaz(IconoBandeja);

            EnInterfaz(() => form.WindowState = FormWindowState.Minimized);
            EnInterfaz(() => OpcionBandeja(icono, "Mostrar").PerformClick());
            Esperar(() => EnInterfaz(() => form.ShowInTaskbar && form.WindowState == FormWindowState.Normal));

            EnInterfaz(() => form.WindowState = FormWindowState.Minimized);
            // Minimizing hides the window from the taskbar.
            Esperar(() => EnInterfaz(() => !form.ShowInTaskbar));
            // NotifyIcon offers no public way to raise a double click, so the protected
            // OnDoubleClick is called by reflection.
            EnInterfaz(() => typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(icono, new object[] { EventArgs.Empty }));
            Esperar(() => EnInterfaz(() => form.ShowInTaskbar && form.WindowState == FormWindowState.Normal));

            // Salir asks only for the password, with no confirmation, before the thread exits.
            form.BeginInvoke((Action)(() => OpcionBandeja(icono, "Salir").PerformClick()));
            ResponderContraseña(Contraseña);
            Assert.True(hiloInterfaz.Join(10000));
        }

        [Fact]
        public void IniciarConWindowsEscribeYQuitaLaClaveRun()
        {
            Iniciar();

            // Changing the check box shows a "Configuración" message, so the change is posted
            // rather than invoked.
            form.BeginInvoke((Action)(() => Buscar<CheckBox>("chkIniciarConWindows").Checked = true));
            ResponderMensaje("Configuración", "OK");
            // The Run value holds the quoted executable path followed by -autostart, and
            // unchecking the box removes it.
            Assert.Equal($"\"{Application.ExecutablePath}\" -autostart", ValorRun());

            form.BeginInvoke((Action)(() => Buscar<CheckBox>("chkIniciarConWindows").Checked = false));
            ResponderMensaje("Configuración", "OK");
            Assert.Null(ValorRun());
        }

        private void Iniciar()
        {
            // This matches Program.Main: visual styles are enabled, then Form1 runs in a message
            // loop on a single-threaded apartment thread.
            hiloInterfaz = new Thread(() =>
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                form = new Form1();
                Application.Run(form);
            });
            hiloInterfaz.SetApartmentState(ApartmentState.STA);
            hiloInterfaz.Start();
            // Start-up is complete once today's log has the start entry and the tray icon exists.
            Esperar(() => File.Exists(LogDeHoy) && Log().Any(l => l.EndsWith(" - Sistema de monitoreo iniciado")));
            Esperar(() => EnInterfaz(() => IconoBandeja() != null));
        }

        private static void Esperar(Func<bool> condicion)
        {
            bool cumplida;
            // The condition is tried up to 301 times, with 300 pauses of 100 ms in between, which
            // is about 30 seconds. The assert then fails on the last result.
            for (int i = 0; !(cumplida = condicion()) && i < 300; i++) Thread.Sleep(100);
            Assert.True(cumplida);
        }

        /// <summary>
        /// Invoke runs the function on the interface thread and blocks until it returns. Its object
        /// result is cast back to T.
        /// </summary>
        private T EnInterfaz<T>(Func<T> funcion) => (T)form.Invoke(funcion);

        private void EnInterfaz(Action accion) => form.Invoke(accion);

        private T Campo<T>(string nombre) => (T)typeof(Form1).GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        /// <summary>
        /// The tray icon is looked for among the form's components. SingleOrDefault gives null
        /// until the icon exists, and Iniciar waits on that.
        /// </summary>
        private NotifyIcon IconoBandeja() => Campo<IContainer>("components").Components.OfType<NotifyIcon>().SingleOrDefault();

        private static ToolStripItem OpcionBandeja(NotifyIcon icono, string texto) => icono.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == texto);

        /// <summary>
        /// The search covers nested containers, and Single requires exactly one control with that
        /// name.
        /// </summary>
        private T Buscar<T>(string nombre) where T : Control => (T)form.Controls.Find(nombre, true).Single();

        /// <summary>
        /// The first subitem is the item's own text, so each row reads as its columns joined with
        /// "|".
        /// </summary>
        private string[] Filas(string lista) => EnInterfaz(() => Buscar<ListView>(lista).Items.Cast<ListViewItem>()
            .Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray());

        private static string[] Log() => File.ReadAllLines(LogDeHoy);

        /// <summary>
        /// The click is posted so that a handler that opens a modal dialog does not block the test
        /// thread.
        /// </summary>
        private void PulsarBoton(string nombre) => form.BeginInvoke((Action)(() => Buscar<Button>(nombre).PerformClick()));

        // Espera el cuadro de diálogo con ese título y le responde como el usuario
        private void Responder(string titulo, Action<Form> respuesta)
        {
            // The dialog is assigned inside the lambda so that the same dialog is used by the
            // answer that follows.
            Esperar(() => EnInterfaz(() => (ultimoDialogo = Application.OpenForms.Cast<Form>()
                .FirstOrDefault(f => f.Text == titulo && f.Visible && f != ultimoDialogo)) != null));
            EnInterfaz(() => respuesta(ultimoDialogo));
        }

        private void ResponderContraseña(string texto) => Responder("Contraseña Requerida", d =>
        {
            // The password dialog has a single text box, and its AcceptButton submits it.
            d.Controls.OfType<TextBox>().Single().Text = texto;
            ((Button)d.AcceptButton).PerformClick();
        });

        private void ResponderMensaje(string titulo, string boton) =>
            Responder(titulo, d => d.Controls.OfType<Button>().Single(b => b.Text == boton).PerformClick());

        private static object ValorRun()
        {
            // The key is opened read-only. A missing value returns null, which is what the
            // unchecked case expects.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ClaveRun))
            {
                return key.GetValue("MonitorSistemaTandas");
            }
        }

        private static void DetenerReproductores()
        {
            foreach (Process p in Process.GetProcessesByName("reproductorex").Concat(Process.GetProcessesByName("reproductork")))
            {
                p.Kill();
                // The wait ensures the processes are gone before the next test checks for them or
                // starts new ones.
                p.WaitForExit();
            }
        }
    }
}
