/*
 * Keeps two external executables running, and shows their state and an event history in a window
 * that lives in the system tray. Program.Main lets only one instance run, using a named mutex, and
 * runs Form1. Once the form is shown, it fills the process table, loads up to 100 history entries
 * from the daily log files, starts a 5-second timer and hides itself in the tray. On each tick it
 * compares every process's current state with the state stored on the previous tick, starts or
 * restarts processes as needed, appends lines to the day's log file and puts rows at the top of
 * the history list. Clearing the history and exiting both require a password, and the Run registry
 * entry it writes carries the -autostart flag that Main reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using System.Linq;
using Microsoft.Win32;
using System.ComponentModel;

namespace Monitor_Sistema_Tandas
{
    /// <summary>
    /// Main window and the monitor itself. All state lives in its fields, and all its code runs on
    /// the UI thread, because the Windows Forms timer raises Tick through the message loop.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Created in IniciarMonitoreo only after the form is shown, so it is null until then;
        /// OnFormClosing checks for that before stopping it.
        /// </summary>
        private System.Windows.Forms.Timer monitorTimer;
        /// <summary>
        /// Keys are process names without extension, as GetProcessesByName matches them, and values
        /// are the full paths given to Process.Start. The same keys also set the table rows and the
        /// process column read back from old log lines.
        /// </summary>
        private Dictionary<string, string> procesos; // Diccionario para almacenar procesos y sus rutas
        /// <summary>
        /// Reassigned by RegistrarLog on every write so it follows the current date, and by the
        /// clear button; later writes reuse only its directory part.
        /// </summary>
        private string logFilePath; // Ruta al archivo de log
        /// <summary>
        /// Every entry starts false, so on the first tick a stopped process is started and a
        /// running one is reported as detected.
        /// </summary>
        private Dictionary<string, bool> estadosProcesosAnterior; // Para detectar cambios en el estado
        private Font fuenteNegrita; // Fuente en negrita de la lista de procesos, creada una sola vez

        // Componentes de la interfaz
        private Label lblTitulo;
        private Panel panelControles;
        private Button btnConfigurar;
        private Button btnLimpiarHistorial;
        private CheckBox chkIniciarConWindows;
        private SplitContainer splitContainer;
        private ListView lvProcesos;
        private ColumnHeader columnProceso;
        private ColumnHeader columnEstado;
        private ColumnHeader columnRuta;
        private GroupBox gbHistorial;
        private ListView lvHistorial;
        private ColumnHeader columnFechaHora;
        private ColumnHeader columnProcesoHistorial;
        private ColumnHeader columnEvento;
        private ColumnHeader columnDetalles;
        private ImageList imgListProcesos;
        private ImageList imgListHistorial;

        /// <summary>
        /// Holds the image lists and the tray icon. Disposing it, in Dispose or on the exit paths,
        /// also takes the tray icon away, and CrearNotifyIconSiNoExiste searches it so that no
        /// second icon is created.
        /// </summary>
        private IContainer components = null;
        
        public Form1()
        {
            // Must run first, because the handlers below and every later method use the controls
            // and the components container it creates.
            InitializeComponent();
            
            try
            {
                // A failed icon extraction is swallowed so the form still opens;
                // CrearNotifyIconSiNoExiste then picks its own icon when Icon is null.
                try {
                    // Configurar icono
                    this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                } catch {
                    // Si hay error con el icono, continuar sin él
                }
                
                // Asignar eventos
                Resize += Form1_Resize;
                // En Shown y no en Load: cambiar ShowInTaskbar antes de mostrar la ventana la recrea (en Mono se cuelga o repite Load)
                Shown += Form1_Shown;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error en constructor: " + ex.Message, "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Order matters here: ConfigurarProcesos must fill procesos and the state table before the
        /// timer starts, because every tick iterates both.
        /// </summary>
        private void Form1_Shown(object sender, EventArgs e)
        {
            try
            {
                // Inicializar monitoreo
                ConfigurarProcesos();
                // Runs after CargarHistorial has already read the old logs, so the start event
                // shows once at the top of the list instead of also being read back from the file.
                IniciarMonitoreo();

                // Configurar para que se inicie minimizado en la bandeja del sistema
                this.WindowState = FormWindowState.Minimized;
                this.ShowInTaskbar = false;
                
                // Asegurarse de que el icono de la bandeja esté visible
                CrearNotifyIconSiNoExiste();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al inicializar: " + ex.Message + "\n\n" + 
                    ex.StackTrace, "Error de Inicialización", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds the fixed process table, resets every stored state to false, makes sure the Logs
        /// folder beside the executable exists and points logFilePath at today's file, then fills
        /// both lists. A failure shows a message box and leaves the steps after it undone.
        /// </summary>
        private void ConfigurarProcesos()
        {
            try
            {
                // Definir los procesos que vamos a monitorear
                procesos = new Dictionary<string, string>
                {
                    { "reproductorex", @"C:\EXITOSA\reproductorex.exe" },
                    { "reproductork", @"C:\karibeña\reproductork.exe" }
                };

                // Inicializar estados anteriores para detectar cambios
                estadosProcesosAnterior = new Dictionary<string, bool>();
                foreach (var proceso in procesos)
                {
                    estadosProcesosAnterior[proceso.Key] = false;
                }

                // Configurar ruta del archivo de log en una carpeta específica
                string basePath = Path.GetDirectoryName(Application.ExecutablePath);
                // CargarHistorial, RegistrarLog and the clear button use this same folder, and all
                // of them derive it from the executable's location, not from the working
                // directory.
                string logDirectory = Path.Combine(basePath, "Logs");
                
                // Crear la carpeta de logs si no existe
                if (!Directory.Exists(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                }

                string fechaActual = DateTime.Now.ToString("yyyy-MM-dd");
                // The name pattern monitor_log_yyyy-MM-dd.txt is what CargarHistorial and the
                // clear button match with monitor_log_*.txt.
                logFilePath = Path.Combine(logDirectory, $"monitor_log_{fechaActual}.txt");

                // Actualizar lista de procesos en la UI
                ActualizarListaProcesos();

                // Cargar historial
                CargarHistorial();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al configurar procesos: " + ex.Message, 
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Besides starting the timer, records the start both in the log file and at the top of the
        /// history list.
        /// </summary>
        private void IniciarMonitoreo()
        {
            // Configurar el timer para verificar procesos cada 5 segundos
            monitorTimer = new System.Windows.Forms.Timer();
            monitorTimer.Interval = MONITOR_INTERVALO_MS;
            monitorTimer.Tick += MonitorTimer_Tick;
            monitorTimer.Start();

            RegistrarLog("Sistema de monitoreo iniciado");
            AgregarEventoAlHistorial("Sistema", "Iniciado", "Sistema de monitoreo iniciado");
        }

        /// <summary>
        /// Checks first and redraws second, so the table shows the state read after any start
        /// attempt. A process launched a moment ago may still show as stopped until the next tick.
        /// </summary>
        private void MonitorTimer_Tick(object sender, EventArgs e)
        {
            // Verificar los procesos y reiniciar si es necesario
            VerificarYReiniciarProcesos();

            // Actualizar la interfaz de usuario
            ActualizarListaProcesos();
        }

        /// <summary>
        /// Rebuilds the table from scratch on every call, which also removes the placeholder rows
        /// added in InitializeComponent; it returns early if the list was never created.
        /// </summary>
        private void ActualizarListaProcesos()
        {
            if (lvProcesos == null) return;
            
            lvProcesos.Items.Clear();
            if (fuenteNegrita == null) fuenteNegrita = new Font(lvProcesos.Font, FontStyle.Bold);

            foreach (var proceso in procesos)
            {
                bool estaEjecutando = EstaProcesoEjecutando(proceso.Key);
                
                ListViewItem item = new ListViewItem(proceso.Key);
                // With per-subitem styling on, the state cell keeps its own green or red color and
                // font, and the path cell keeps the list defaults. The item-level color and bold
                // font set below show on the name cell.
                item.UseItemStyleForSubItems = false;
                
                // Subitem para el estado
                ListViewItem.ListViewSubItem subItemEstado = 
                    new ListViewItem.ListViewSubItem(item, estaEjecutando ? "En Ejecución" : "Detenido");
                subItemEstado.ForeColor = estaEjecutando ? Color.Green : Color.Red;
                subItemEstado.Font = estaEjecutando ? fuenteNegrita : lvProcesos.Font;
                item.SubItems.Add(subItemEstado);
                
                // Subitem para la ruta
                ListViewItem.ListViewSubItem subItemRuta = 
                    new ListViewItem.ListViewSubItem(item, proceso.Value);
                item.SubItems.Add(subItemRuta);
                
                // Color del texto para todo el ítem
                item.ForeColor = estaEjecutando ? Color.Green : Color.Red;
                item.Font = fuenteNegrita;

                lvProcesos.Items.Add(item);
            }
        }

        /// <summary>
        /// Four cases per process, chosen by the previous and the current state. Running to stopped
        /// logs a close and restarts the process; stopped to stopped starts it; stopped to running
        /// only adds a detection row; running to running does nothing. Example: a process whose
        /// executable fails to launch stays false, so every 5 seconds another start is tried and
        /// another Error row and log line are written.
        /// </summary>
        private void VerificarYReiniciarProcesos()
        {
            foreach (var proceso in procesos)
            {
                bool estaEjecutando = EstaProcesoEjecutando(proceso.Key);
                // A key missing from the state table counts as stopped.
                bool estabaEjecutando = estadosProcesosAnterior.ContainsKey(proceso.Key) ? 
                    estadosProcesosAnterior[proceso.Key] : false;

                // Detectar cambio de estado: si estaba ejecutando y ahora no
                if (estabaEjecutando && !estaEjecutando)
                {
                    string mensaje = $"El proceso {proceso.Key} fue cerrado";
                    RegistrarLog(mensaje);
                    AgregarEventoAlHistorial(proceso.Key, "Cerrado", "Cerrado por el usuario o por error");

                    try
                    {
                        // Only the launch matters, so the returned Process is disposed at once,
                        // and the next tick finds the process by name again. Process.Start can
                        // return null, hence the ?. operator.
                        Process.Start(proceso.Value)?.Dispose();
                        string reinicioMensaje = $"Proceso {proceso.Key} reiniciado automáticamente";
                        RegistrarLog(reinicioMensaje);
                        AgregarEventoAlHistorial(proceso.Key, "Reiniciado", "Reiniciado automáticamente");
                    }
                    catch (Exception ex)
                    {
                        string errorMsg = $"Error al reiniciar {proceso.Key}: {ex.Message}";
                        RegistrarLog(errorMsg);
                        AgregarEventoAlHistorial(proceso.Key, "Error", $"Error al reiniciar: {ex.Message}");
                    }
                }
                // Si no estaba ejecutando y no está ejecutando ahora, intentar iniciarlo
                else if (!estabaEjecutando && !estaEjecutando)
                {
                    // This branch also runs on the first tick for a stopped process, and on each
                    // later tick while an earlier start has not produced a running process.
                    try
                    {
                        // A call that succeeds only means the launch was requested; the detection
                        // branch confirms the running process on a later tick.
                        Process.Start(proceso.Value)?.Dispose();
                        string inicioMensaje = $"Proceso {proceso.Key} iniciado automáticamente";
                        RegistrarLog(inicioMensaje);
                        AgregarEventoAlHistorial(proceso.Key, "Iniciado", "Iniciado automáticamente");
                    }
                    catch (Exception ex)
                    {
                        string errorMsg = $"Error al iniciar {proceso.Key}: {ex.Message}";
                        RegistrarLog(errorMsg);
                        AgregarEventoAlHistorial(proceso.Key, "Error", $"Error al iniciar: {ex.Message}");
                    }
                }
                // Si ahora está ejecutando y antes no estaba, significa que se inició correctamente
                else if (!estabaEjecutando && estaEjecutando)
                {
                    // This row goes only to the history list, not to the log file, so it does not
                    // reappear when the monitor is restarted.
                    AgregarEventoAlHistorial(proceso.Key, "Iniciado", "Detectado en ejecución");
                }

                // Actualizar el estado anterior
                estadosProcesosAnterior[proceso.Key] = estaEjecutando;
            }
        }

        /// <summary>
        /// Matches by name only, without path or extension, so any process with the same name
        /// counts, whatever folder it runs from. The returned objects are disposed at once, since
        /// only their count is used.
        /// </summary>
        private bool EstaProcesoEjecutando(string nombreProceso)
        {
            Process[] procesosEncontrados = Process.GetProcessesByName(nombreProceso);
            foreach (Process encontrado in procesosEncontrados) encontrado.Dispose();
            return procesosEncontrados.Length > 0;
        }

        /// <summary>
        /// Appends one line in the form "yyyy-MM-dd HH:mm:ss - message", the layout CargarHistorial
        /// splits on " - ". Any failure, including an unset logFilePath, is swallowed, so a
        /// monitoring tick never stops on a write error.
        /// </summary>
        private void RegistrarLog(string mensaje)
        {
            try
            {
                string timestamp = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}";
                string logEntry = $"{timestamp} - {mensaje}";

                // El archivo del día en que se escribe, aunque el programa siga en ejecución pasada la medianoche
                logFilePath = Path.Combine(Path.GetDirectoryName(logFilePath), $"monitor_log_{DateTime.Now:yyyy-MM-dd}.txt");

                // Escribir en el archivo de log
                File.AppendAllText(logFilePath, logEntry + Environment.NewLine);
            }
            catch
            {
                // Ignorar errores al escribir en el log
            }
        }

        /// <summary>
        /// Puts one row at the top of the history list, colored by the event name compared in lower
        /// case. It writes nothing to disk, so callers that want the event to survive a restart
        /// also call RegistrarLog.
        /// </summary>
        private void AgregarEventoAlHistorial(string proceso, string evento, string detalles)
        {
            if (lvHistorial == null) return;

            ListViewItem item = new ListViewItem(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            item.SubItems.Add(proceso);
            item.SubItems.Add(evento);
            item.SubItems.Add(detalles);

            // Colorear según el tipo de evento
            switch (evento.ToLower())
            {
                case "iniciado":
                    item.ForeColor = Color.Green;
                    break;
                case "cerrado":
                    item.ForeColor = Color.Red;
                    break;
                case "reiniciado":
                    item.ForeColor = Color.Blue;
                    break;
                case "error":
                    item.ForeColor = Color.DarkRed;
                    break;
                default:
                    item.ForeColor = Color.Black;
                    break;
            }

            lvHistorial.Items.Insert(0, item); // Insertar al principio para que lo más nuevo aparezca primero
            
            // Limitar el número de elementos en el historial para evitar consumo excesivo de memoria
            if (lvHistorial.Items.Count > 1000)
            {
                // Inserting at index 0 keeps the oldest row at the last index, so when a row makes
                // 1001, the oldest one is dropped and the list stays at 1000.
                lvHistorial.Items.RemoveAt(lvHistorial.Items.Count - 1);
            }
        }
        
        // Constantes
        private const string SECRET_PASSWORD = "CHANGE_ME_PASSWORD";
        /// <summary>
        /// Tick interval of IniciarMonitoreo's timer, so a process that dies is noticed and
        /// restarted within about this time.
        /// </summary>
        private const int MONITOR_INTERVALO_MS = 5000;  // 5 segundos

        /// <summary>
        /// Rebuilds the history list from disk only. Files are taken newest first by last write
        /// time, each is read from its last line upward, and reading stops at 100 rows in total, so
        /// the list ends up in the same newest-first order that AgregarEventoAlHistorial keeps.
        /// Blank lines, and lines without " - " after the first character, are skipped and not
        /// counted.
        /// </summary>
        private void CargarHistorial()
        {
            try
            {
                if (lvHistorial == null) return;
                
                lvHistorial.Items.Clear();
                
                // Obtener directorio base
                string basePath = Path.GetDirectoryName(Application.ExecutablePath);
                string logDirectory = Path.Combine(basePath, "Logs");
                
                // Verificar si existe el directorio de logs
                if (!Directory.Exists(logDirectory)) return;
                
                // Only the top folder is searched, so the .bak copies under Logs\Backup are never
                // read back.
                string[] archivosLog = Directory.GetFiles(logDirectory, "monitor_log_*.txt");
                
                // Ordenar por fecha (más recientes primero)
                Array.Sort(archivosLog, (a, b) => File.GetLastWriteTime(b).CompareTo(File.GetLastWriteTime(a)));
                
                // Cargar los últimos 100 eventos
                int contadorEventos = 0;
                foreach (var archivo in archivosLog)
                {
                    if (contadorEventos >= 100) break;
                    
                    if (!File.Exists(archivo)) continue;
                    
                    string[] lineas = File.ReadAllLines(archivo);
                    
                    // Leer desde el final para obtener lo más reciente primero
                    for (int i = lineas.Length - 1; i >= 0; i--)
                    {
                        if (contadorEventos >= 100) break;
                        
                        string linea = lineas[i];
                        if (string.IsNullOrWhiteSpace(linea)) continue;
                        
                        // Parsear línea de log: "2023-12-01 10:30:45 - Mensaje"
                        try
                        {
                            // Splits at the first " - ", so a message that itself contains " - "
                            // stays whole in the details column.
                            int separador = linea.IndexOf(" - ");
                            if (separador > 0)
                            {
                                string fechaHora = linea.Substring(0, separador);
                                string mensaje = linea.Substring(separador + 3);
                                
                                // Intentar determinar el proceso y evento a partir del mensaje
                                string proceso = "Sistema";
                                string evento = "Info";
                                string detalles = mensaje;
                                
                                // Detectar procesos
                                foreach (var proc in procesos.Keys)
                                {
                                    // The first key found in the message wins; a message that
                                    // names no process stays under Sistema.
                                    if (mensaje.Contains(proc))
                                    {
                                        proceso = proc;
                                        break;
                                    }
                                }
                                
                                // Detectar eventos
                                if (mensaje.Contains("reiniciado")) evento = "Reiniciado";
                                else if (mensaje.Contains("iniciado")) evento = "Iniciado";
                                else if (mensaje.Contains("cerrado")) evento = "Cerrado";
                                else if (mensaje.Contains("Error")) evento = "Error";
                                
                                // The event is guessed from words in the message, and "reiniciado"
                                // is tested before "iniciado" because it contains it. "Proceso
                                // reproductorex reiniciado automáticamente" becomes Reiniciado,
                                // "Sistema de monitoreo iniciado" becomes Iniciado, "Error al
                                // reiniciar ..." becomes Error unless its exception text contains
                                // an earlier word, and "Historial limpiado por el usuario" stays
                                // Info.
                                ListViewItem item = new ListViewItem(fechaHora);
                                item.SubItems.Add(proceso);
                                item.SubItems.Add(evento);
                                item.SubItems.Add(detalles);
                                
                                // Colorear según el tipo de evento
                                switch (evento.ToLower())
                                {
                                    case "iniciado":
                                        item.ForeColor = Color.Green;
                                        break;
                                    case "cerrado":
                                        item.ForeColor = Color.Red;
                                        break;
                                    case "reiniciado":
                                        item.ForeColor = Color.Blue;
                                        break;
                                    case "error":
                                        item.ForeColor = Color.DarkRed;
                                        break;
                                    default:
                                        item.ForeColor = Color.Black;
                                        break;
                                }
                                
                                lvHistorial.Items.Add(item);
                                contadorEventos++;
                            }
                        }
                        catch 
                        {
                            // Si hay error al parsear la línea, continuar con la siguiente
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al cargar el historial: " + ex.Message, 
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        // Método para solicitar contraseña usando un cuadro de diálogo modal
        private string SolicitarContraseña(string mensaje)
        {
            // Builds a modal dialog with a masked text box and one OK button, also set as
            // AcceptButton so Enter confirms. Closing the window any other way makes ShowDialog
            // return something other than OK, and the method then returns String.Empty.
            Form promptDialog = new Form()
            {
                Width = 360,
                Height = 160,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                Text = "Contraseña Requerida",
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false
            };
            
            Label lblMensaje = new Label()
            {
                Text = mensaje,
                Left = 20,
                Top = 20,
                Width = 300
            };
            
            TextBox txtContraseña = new TextBox()
            {
                Left = 20,
                Top = 50,
                Width = 300,
                PasswordChar = '*',
                UseSystemPasswordChar = true
            };
            
            Button btnAceptar = new Button()
            {
                Text = "Aceptar",
                Left = 120,
                Width = 100,
                Top = 80,
                DialogResult = DialogResult.OK
            };
            
            promptDialog.Controls.Add(lblMensaje);
            promptDialog.Controls.Add(txtContraseña);
            promptDialog.Controls.Add(btnAceptar);
            promptDialog.AcceptButton = btnAceptar;
            
            using (promptDialog)
            {
                if (promptDialog.ShowDialog() == DialogResult.OK)
                {
                    // The text is read inside the using block, before the dialog and its child
                    // controls are disposed.
                    return txtContraseña.Text;
                }
            }
            
            return String.Empty;
        }
        
        /// <summary>
        /// After the password and a Yes confirmation, this empties the list, moves every daily log
        /// into Logs\Backup, starts today's file with a single cleared-history line and adds the
        /// matching row. A wrong or cancelled password returns silently.
        /// </summary>
        private void btnLimpiarHistorial_Click(object sender, EventArgs e)
        {
            try
            {
                // Solicitar contraseña de seguridad
                string contraseñaProvista = SolicitarContraseña("Ingrese la contraseña para limpiar el historial");
                
                // Verificar si la contraseña es correcta
                if (contraseñaProvista != SECRET_PASSWORD)
                {
                    // Si se cancela o la contraseña es incorrecta, no hace nada
                    return;
                }
                
                DialogResult result = MessageBox.Show(
                    "¿Está seguro de que desea limpiar el historial? Esta acción no se puede deshacer.",
                    "Confirmar limpieza del historial",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                if (result == DialogResult.Yes)
                {
                    // Limpiar la vista inmediatamente
                    if (lvHistorial != null)
                    {
                        // The view is cleared before any file is moved, so even when some files
                        // cannot be backed up, the list shows only the new entry.
                        lvHistorial.Items.Clear();
                    }
                    
                    // Obtener directorio base
                    string basePath = Path.GetDirectoryName(Application.ExecutablePath);
                    string logDirectory = Path.Combine(basePath, "Logs");
                    
                    // Crear directorio de backup si no existe
                    string backupDirectory = Path.Combine(logDirectory, "Backup");
                    if (!Directory.Exists(backupDirectory))
                    {
                        Directory.CreateDirectory(backupDirectory);
                    }
                    
                    // Realizar backup de los archivos existentes
                    foreach (var file in Directory.GetFiles(logDirectory, "monitor_log_*.txt"))
                    {
                        try
                        {
                            string fileName = Path.GetFileName(file);
                            // The backup name is the log name plus .bak and the current time to
                            // the second, for example
                            // monitor_log_<fecha>.txt.bak.<yyyyMMddHHmmss>. File.Copy does not
                            // overwrite, so if that name already exists the copy throws, and
                            // because Delete comes after it, the original stays in place.
                            string backupPath = Path.Combine(backupDirectory, fileName + $".bak.{DateTime.Now:yyyyMMddHHmmss}");
                            File.Copy(file, backupPath);
                            // Eliminar el archivo original
                            File.Delete(file);
                        }
                        catch 
                        {
                            // Si hay error con un archivo, continuar con el siguiente
                        }
                    }
                    
                    // Crear un nuevo archivo de log
                    string fechaActual = DateTime.Now.ToString("yyyy-MM-dd");
                    // WriteAllText makes today's file start with only this line; RegistrarLog
                    // later works out the same path and appends after it.
                    logFilePath = Path.Combine(logDirectory, $"monitor_log_{fechaActual}.txt");
                    
                    // Escribir entrada inicial en el nuevo log
                    File.WriteAllText(logFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - Historial limpiado por el usuario{Environment.NewLine}");
                    
                    // Agregar registro de limpieza al nuevo historial
                    AgregarEventoAlHistorial("Sistema", "Info", "Historial limpiado por el usuario");
                    
                    MessageBox.Show("El historial ha sido limpiado correctamente.", 
                        "Información", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al limpiar el historial: " + ex.Message, 
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnConfigurar_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Función de configuración no implementada.", 
                "Información", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Runs on every change of the box, unchecking included, so each change rewrites or removes
        /// the Run entry and shows a confirmation.
        /// </summary>
        private void chkIniciarConWindows_CheckedChanged(object sender, EventArgs e)
        {
            ConfigurarInicioAutomatico(chkIniciarConWindows.Checked);
        }
        
        /// <summary>
        /// Writes or deletes a value under the current user's Run key, which Windows reads at
        /// sign-in. The stored command quotes the executable path so that spaces survive, and adds
        /// -autostart, which Main uses to stay silent when an instance is already running.
        /// DeleteValue with false does not throw when the value is absent; any other failure,
        /// including a key that cannot be opened, is shown in a message box.
        /// </summary>
        private void ConfigurarInicioAutomatico(bool habilitar)
        {
            try
            {
                string appName = "MonitorSistemaTandas";
                string registryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
                
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryKey, true))
                {
                    if (habilitar)
                    {
                        // Agregar la aplicación al inicio automático
                        key.SetValue(appName, $"\"{Application.ExecutablePath}\" -autostart");
                        MessageBox.Show("La aplicación se iniciará automáticamente con Windows.", 
                            "Configuración", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        // Quitar del inicio automático
                        key.DeleteValue(appName, false);
                        MessageBox.Show("La aplicación ya no se iniciará automáticamente con Windows.", 
                            "Configuración", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al configurar inicio automático: " + ex.Message, 
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Handles minimizing at any time, not only at startup: the window leaves the taskbar, and
        /// the tray icon becomes the way back to it.
        /// </summary>
        private void Form1_Resize(object sender, EventArgs e)
        {
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.ShowInTaskbar = false;
                // Crear el NotifyIcon solo si no existe
                CrearNotifyIconSiNoExiste();
            }
        }
        
        /// <summary>
        /// The check keeps a single tray icon even though this is called from Shown and on every
        /// minimize; an existing icon is found by scanning the components container.
        /// </summary>
        private void CrearNotifyIconSiNoExiste()
        {
            if (!components.Components.OfType<NotifyIcon>().Any())
            {
                NotifyIcon trayIcon = new NotifyIcon(components);
                components.Add(trayIcon); // Mono no lo agrega al contenedor en el constructor
                
                // Uses the form icon when the constructor managed to set it; otherwise it tries
                // extraction again, and as a last step a stock system icon.
                if (this.Icon != null)
                {
                    trayIcon.Icon = this.Icon;
                }
                else
                {
                    // Si no hay icono, intentar extraer del ejecutable
                    if (System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath) != null)
                    {
                        trayIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                    }
                    else
                    {
                        // Último recurso: usar un icono predeterminado del sistema
                        trayIcon.Icon = SystemIcons.Application;
                    }
                }
                
                trayIcon.Text = "Monitor Sistema Tandas";
                trayIcon.Visible = true;
    
                ContextMenuStrip contextMenu = new ContextMenuStrip();
                // Mostrar and the double-click handler below do the same three steps.
                // ShowInTaskbar has to be turned back on because minimizing turned it off.
                contextMenu.Items.Add("Mostrar", null, (s, args) => {
                    this.WindowState = FormWindowState.Normal;
                    this.ShowInTaskbar = true;
                    this.Activate();
                });
    
                // A wrong or cancelled password does nothing and the app keeps running. On
                // success, disposing components removes the tray icon before Application.Exit, and
                // that exit reaches OnFormClosing with a reason other than UserClosing, so no
                // second prompt appears.
                contextMenu.Items.Add("Salir", null, (s, args) => {
                    // Solicitar contraseña antes de cerrar desde la bandeja
                    string contraseñaProvista = SolicitarContraseña("Ingrese la contraseña para cerrar la aplicación");
                    
                    if (contraseñaProvista == SECRET_PASSWORD)
                    {
                        this.components.Dispose();
                        Application.Exit();
                    }
                });
    
                trayIcon.ContextMenuStrip = contextMenu;
                trayIcon.DoubleClick += (s, args) => {
                    this.WindowState = FormWindowState.Normal;
                    this.ShowInTaskbar = true;
                    this.Activate();
                };
            }
        }

        /// <summary>
        /// Only a close started by the user, such as the title-bar X or Alt+F4, is intercepted. The
        /// right password and Yes stop the timer and exit; the right password and No cancel the
        /// close; a wrong or empty password cancels the close and minimizes the window, which
        /// through Form1_Resize hides it in the tray. Closes for other reasons go straight to the
        /// base handler.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Solicitar contraseña para cerrar realmente la aplicación
                string contraseñaProvista = SolicitarContraseña("Ingrese la contraseña para cerrar la aplicación");
                
                if (contraseñaProvista == SECRET_PASSWORD)
                {
                    DialogResult result = MessageBox.Show(
                        "¿Está seguro de que desea cerrar la aplicación?",
                        "Confirmar cierre",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                    if (result == DialogResult.Yes)
                    {
                        if (monitorTimer != null)
                        {
                            monitorTimer.Stop();
                        }
                        
                        e.Cancel = false;
                        this.components.Dispose();
                        Application.Exit();
                        return;
                    }
                    
                    e.Cancel = true;
                    return;
                }
                
                // Si la contraseña es incorrecta o se cancela, minimizar a la bandeja
                e.Cancel = true;
                this.WindowState = FormWindowState.Minimized;
            }

            base.OnFormClosing(e);
        }

        /// <summary>
        /// Disposes the container holding the tray icon and the image lists together with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and lays out every control. The components container is made first because the
        /// image lists are created inside it. The two placeholder rows are replaced on the first
        /// table refresh. No images are added to the image lists; their 1-pixel-wide, 30- and
        /// 25-pixel-tall image size sets the row height of the lists that use them.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ListViewItem item1 = new ListViewItem("reproductorex");
            ListViewItem item2 = new ListViewItem("reproductork");
            lblTitulo = new Label();
            panelControles = new Panel();
            chkIniciarConWindows = new CheckBox();
            btnLimpiarHistorial = new Button();
            btnConfigurar = new Button();
            splitContainer = new SplitContainer();
            lvProcesos = new ListView();
            columnProceso = new ColumnHeader();
            columnEstado = new ColumnHeader();
            columnRuta = new ColumnHeader();
            imgListProcesos = new ImageList(components);
            gbHistorial = new GroupBox();
            lvHistorial = new ListView();
            columnFechaHora = new ColumnHeader();
            columnProcesoHistorial = new ColumnHeader();
            columnEvento = new ColumnHeader();
            columnDetalles = new ColumnHeader();
            imgListHistorial = new ImageList(components);
            panelControles.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)splitContainer).BeginInit();
            splitContainer.Panel1.SuspendLayout();
            splitContainer.Panel2.SuspendLayout();
            splitContainer.SuspendLayout();
            gbHistorial.SuspendLayout();
            SuspendLayout();
            // 
            // lblTitulo
            // 
            lblTitulo.Dock = DockStyle.Top;
            lblTitulo.Font = new Font("Arial", 16F, FontStyle.Bold);
            lblTitulo.Location = new Point(0, 0);
            lblTitulo.Name = "lblTitulo";
            lblTitulo.Size = new Size(800, 60);
            lblTitulo.TabIndex = 0;
            lblTitulo.Text = "Monitor de Procesos de Reproducción";
            lblTitulo.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // panelControles
            // 
            panelControles.Controls.Add(chkIniciarConWindows);
            panelControles.Controls.Add(btnLimpiarHistorial);
            panelControles.Controls.Add(btnConfigurar);
            panelControles.Dock = DockStyle.Bottom;
            panelControles.Location = new Point(0, 500);
            panelControles.Name = "panelControles";
            panelControles.Size = new Size(800, 100);
            panelControles.TabIndex = 1;
            // 
            // chkIniciarConWindows
            // 
            chkIniciarConWindows.AutoSize = true;
            chkIniciarConWindows.Font = new Font("Arial", 10F);
            chkIniciarConWindows.Location = new Point(20, 20);
            chkIniciarConWindows.Name = "chkIniciarConWindows";
            chkIniciarConWindows.Size = new Size(156, 23);
            chkIniciarConWindows.TabIndex = 2;
            chkIniciarConWindows.Text = "Iniciar con Windows";
            chkIniciarConWindows.UseVisualStyleBackColor = true;
            chkIniciarConWindows.CheckedChanged += chkIniciarConWindows_CheckedChanged;
            // 
            // btnLimpiarHistorial
            // 
            btnLimpiarHistorial.Font = new Font("Arial", 10F, FontStyle.Bold);
            btnLimpiarHistorial.Location = new Point(200, 50);
            btnLimpiarHistorial.Name = "btnLimpiarHistorial";
            btnLimpiarHistorial.Size = new Size(150, 40);
            btnLimpiarHistorial.TabIndex = 1;
            btnLimpiarHistorial.Text = "Limpiar Historial";
            btnLimpiarHistorial.UseVisualStyleBackColor = true;
            btnLimpiarHistorial.Click += btnLimpiarHistorial_Click;
            // 
            // btnConfigurar
            // 
            btnConfigurar.Font = new Font("Arial", 10F, FontStyle.Bold);
            btnConfigurar.Location = new Point(20, 50);
            btnConfigurar.Name = "btnConfigurar";
            btnConfigurar.Size = new Size(150, 40);
            btnConfigurar.TabIndex = 0;
            btnConfigurar.Text = "Configurar";
            btnConfigurar.UseVisualStyleBackColor = true;
            btnConfigurar.Click += btnConfigurar_Click;
            // 
            // splitContainer
            // 
            splitContainer.Dock = DockStyle.Fill;
            splitContainer.Location = new Point(0, 60);
            splitContainer.Name = "splitContainer";
            splitContainer.Orientation = Orientation.Horizontal;
            // 
            // splitContainer.Panel1
            // 
            splitContainer.Panel1.Controls.Add(lvProcesos);
            splitContainer.Panel1MinSize = 150;
            // 
            // splitContainer.Panel2
            // 
            splitContainer.Panel2.Controls.Add(gbHistorial);
            splitContainer.Panel2MinSize = 150;
            splitContainer.Size = new Size(800, 440);
            splitContainer.SplitterDistance = 150;
            splitContainer.TabIndex = 2;
            // 
            // lvProcesos
            // 
            lvProcesos.BackColor = Color.White;
            lvProcesos.Columns.AddRange(new ColumnHeader[] { columnProceso, columnEstado, columnRuta });
            lvProcesos.Dock = DockStyle.Fill;
            lvProcesos.Font = new Font("Arial", 12F);
            lvProcesos.FullRowSelect = true;
            lvProcesos.GridLines = true;
            lvProcesos.HideSelection = false;
            lvProcesos.Items.AddRange(new ListViewItem[] { item1, item2 });
            lvProcesos.Location = new Point(0, 0);
            lvProcesos.Name = "lvProcesos";
            lvProcesos.Size = new Size(800, 150);
            lvProcesos.SmallImageList = imgListProcesos;
            lvProcesos.TabIndex = 0;
            lvProcesos.UseCompatibleStateImageBehavior = false;
            lvProcesos.View = View.Details;
            // 
            // columnProceso
            // 
            columnProceso.Text = "Proceso";
            columnProceso.Width = 200;
            // 
            // columnEstado
            // 
            columnEstado.Text = "Estado";
            columnEstado.TextAlign = HorizontalAlignment.Center;
            columnEstado.Width = 150;
            // 
            // columnRuta
            // 
            columnRuta.Text = "Ruta";
            columnRuta.Width = 400;
            // 
            // imgListProcesos
            // 
            imgListProcesos.ColorDepth = ColorDepth.Depth8Bit;
            imgListProcesos.ImageSize = new Size(1, 30);
            imgListProcesos.TransparentColor = Color.Transparent;
            // 
            // gbHistorial
            // 
            gbHistorial.Controls.Add(lvHistorial);
            gbHistorial.Dock = DockStyle.Fill;
            gbHistorial.Font = new Font("Arial", 10F, FontStyle.Bold);
            gbHistorial.Location = new Point(0, 0);
            gbHistorial.Name = "gbHistorial";
            gbHistorial.Size = new Size(800, 286);
            gbHistorial.TabIndex = 0;
            gbHistorial.TabStop = false;
            gbHistorial.Text = "Historial de Eventos";
            // 
            // lvHistorial
            // 
            lvHistorial.BackColor = Color.White;
            lvHistorial.Columns.AddRange(new ColumnHeader[] { columnFechaHora, columnProcesoHistorial, columnEvento, columnDetalles });
            lvHistorial.Dock = DockStyle.Fill;
            lvHistorial.Font = new Font("Arial", 10F);
            lvHistorial.FullRowSelect = true;
            lvHistorial.GridLines = true;
            lvHistorial.HideSelection = false;
            lvHistorial.Location = new Point(3, 23);
            lvHistorial.Name = "lvHistorial";
            lvHistorial.Size = new Size(794, 260);
            lvHistorial.SmallImageList = imgListHistorial;
            lvHistorial.TabIndex = 0;
            lvHistorial.UseCompatibleStateImageBehavior = false;
            lvHistorial.View = View.Details;
            // 
            // columnFechaHora
            // 
            columnFechaHora.Text = "Fecha/Hora";
            columnFechaHora.Width = 150;
            // 
            // columnProcesoHistorial
            // 
            columnProcesoHistorial.Text = "Proceso";
            columnProcesoHistorial.Width = 120;
            // 
            // columnEvento
            // 
            columnEvento.Text = "Evento";
            columnEvento.Width = 100;
            // 
            // columnDetalles
            // 
            columnDetalles.Text = "Detalles";
            columnDetalles.Width = 400;
            // 
            // imgListHistorial
            // 
            imgListHistorial.ColorDepth = ColorDepth.Depth8Bit;
            imgListHistorial.ImageSize = new Size(1, 25);
            imgListHistorial.TransparentColor = Color.Transparent;
            // 
            // Form1
            // 
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 600);
            Controls.Add(splitContainer);
            Controls.Add(panelControles);
            Controls.Add(lblTitulo);
            Name = "Form1";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Monitor de Procesos";
            panelControles.ResumeLayout(false);
            panelControles.PerformLayout();
            splitContainer.Panel1.ResumeLayout(false);
            splitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)splitContainer).EndInit();
            gbHistorial.ResumeLayout(false);
            ResumeLayout(false);
        }
    }

    /// <summary>
    /// Entry point. The named mutex is held for the whole of Application.Run, so a second launch
    /// finds that it did not create it and exits without opening a window.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Verificar si ya hay una instancia en ejecución
            using (Mutex mutex = new Mutex(true, "Monitor_Sistema_Tandas_App", out bool isNewInstance))
            {
                // isNewInstance is true only when this call created the mutex, and the using block
                // keeps the mutex alive until the form's message loop ends.
                if (isNewInstance)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    
                    Application.Run(new Form1());
                }
                else
                {
                    // Solo mostrar mensaje si no fue ejecutado desde el inicio automático
                    bool inicioAutomatico = args.Length > 0 && args[0] == "-autostart";
                    
                    // -autostart counts only as the first argument, matching the command
                    // ConfigurarInicioAutomatico writes, so a sign-in launch next to a running
                    // instance exits without a dialog.
                    if (!inicioAutomatico)
                    {
                        MessageBox.Show("Ya hay una instancia del Monitor en ejecución.", 
                            "Monitor Sistema Tandas", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
        }
    }
}
