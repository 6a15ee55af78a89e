/*
 * Checks a server-hosted JSON list of releases against the locally stored version and, when asked,
 * installs every newer release in order. Window_Loaded downloads the list and enables the update
 * button when the highest server version exceeds the one read from the LiteDB file.
 * BtnAtualizar_Click then starts a BackgroundWorker whose DoWork downloads each release archive,
 * backs up replaced files into HistoricoVersoes/{version-1} and moves the new ones into place. The
 * installed version lives only in the database, reached through versaoAtual, and is saved after
 * each release through progress reports. Worker errors are collected in erro and shown when the
 * worker completes.
 */
using LiteDB;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Input;
using static MsUpdate.Util.Diretorios;

namespace MsUpdate
{
    /// <summary>
    /// Lógica interna para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        WebClient client;
        /// <summary>
        /// Release currently being installed by the worker; also reused as the loop variable's
        /// holder in Bw_DoWork.
        /// </summary>
        Model.Atualizacao update;
        /// <summary>
        /// Release list from the server; replaced by the deserialized JSON in VerificaAtualizao and
        /// sorted by version before installing.
        /// </summary>
        List<Model.Atualizacao> lista;

        int versaoServidor;
        /// <summary>
        /// Has no backing field: each get or set opens the database file, so every read reflects
        /// what the last SalvarVersaoAtual wrote.
        /// </summary>
        internal int versaoAtual
        {
            get
            {
                return LerVersaoAtual();
            }
            set
            {
                SalvarVersaoAtual(value);
            }
        }

        private string pathLocal;
        private string urlBase;
        private BackgroundWorker bw;
        private string database;
        /// <summary>
        /// Last worker exception message; empty means the run succeeded. Reset before each run so
        /// only that run's failure is reported.
        /// </summary>
        private string erro;

        public MainWindow()
        {
            InitializeComponent();
            PreviewKeyUp += MainWindow_PreviewKeyUp;

            bw = new BackgroundWorker();
            bw.DoWork += Bw_DoWork;
            bw.ProgressChanged += Bw_ProgressChanged;
            bw.RunWorkerCompleted += Bw_RunWorkerCompleted;
            // Progress reporting is enabled because ReportProgress carries the installed version
            // number, not a percentage.
            bw.WorkerReportsProgress = true;

            // The LiteDB file holding the installed version; both LerVersaoAtual and
            // SalvarVersaoAtual open it by this path.
            database = AppDomain.CurrentDomain.BaseDirectory + "MsModules/data.db";
        }

        private void MainWindow_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }

            // F5 opens the local-version dialog modally, so the window stays blocked until it is
            // closed.
            if (e.Key == Key.F5)
            {
                FrmAlterVersionLocal frm = new FrmAlterVersionLocal();
                frm.ShowDialog();
            }
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The client, list and paths are created here rather than in the constructor, so the
            // version check runs synchronously on the UI thread once the window has loaded.
            client = new WebClient();
            lista = new List<Model.Atualizacao>();
            update = new Model.Atualizacao();

            urlBase = "https://updates.example/portal/upd/megasale/";
            pathLocal = System.AppDomain.CurrentDomain.BaseDirectory;

            lblVersaoAtual.Text = $"Versão Atual: {versaoAtual}";

            VerificaAtualizao();

        }
        /// <summary>
        /// Reads the record with Id 1. With no record the version is 0, so any server release with
        /// a positive version counts as new.
        /// </summary>
        private int LerVersaoAtual()
        {
            using (var db = new LiteDatabase(database))
            {
                var col = db.GetCollection<Model.Configuracao>("Configuracao");

                var config = col.FindById(1);
                if (config == null)
                {
                    return 0;
                }
                return config.VersaoAtual;
            }

        }
        /// <summary>
        /// Upsert on the fixed Id 1 keeps exactly one configuration record: it inserts on the first
        /// save and overwrites on later saves.
        /// </summary>
        private void SalvarVersaoAtual(int versao)
        {
            using (var db = new LiteDatabase(database))
            {
                var col = db.GetCollection<Model.Configuracao>("Configuracao");
                var config = new Model.Configuracao
                {
                    Id = 1,
                    VersaoAtual = versao
                };
                col.Upsert(config);
            }
        }
        /// <summary>
        /// The server version is the maximum Versao in the list. For example, versions 3, 5 and 4
        /// give 5; an empty list gives 0, which is reported as up to date. A JSON body of null
        /// leaves lista null, so the loop throws and the catch shows the message.
        /// </summary>
        private void VerificaAtualizao()
        {
            try
            {
                var json = client.DownloadString(urlBase + "download.json");
                lista = JsonConvert.DeserializeObject<List<Model.Atualizacao>>(json);
                versaoServidor = 0;
                foreach (Model.Atualizacao item in lista)
                {
                    if (item.Versao > versaoServidor)
                    {
                        versaoServidor = item.Versao;
                    }
                }

                lblVersaoServidor.Text = $"Versão do Servidor: {versaoServidor}";
                if (versaoServidor > versaoAtual)
                {
                    lblStatus.Text = "Atualização disponível";
                    lblStatus.Foreground = System.Windows.Media.Brushes.Orange;
                    btnAtualizar.IsEnabled = true;

                    // The history and temp folders are created only when an update is pending,
                    // ahead of the worker that writes into them.
                    if (!Directory.Exists(pathLocal + "HistoricoVersoes"))
                    {
                        Directory.CreateDirectory(pathLocal + "HistoricoVersoes");
                    }
                    if (!Directory.Exists(pathLocal + "Temp"))
                    {
                        Directory.CreateDirectory(pathLocal + "Temp");
                    }
                }
                else
                {
                    lblStatus.Text = "Sistema atualizado";
                    lblStatus.Foreground = System.Windows.Media.Brushes.Green;
                }
                client.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao verificar atualizações do sistema: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The update is refused while either watched process runs, because their files may be
        /// replaced.
        /// </summary>
        private void BtnAtualizar_Click(object sender, RoutedEventArgs e)
        {
            if (VerificaProcessosExecutando())
                return;

            lblStatus.Text = "";
            dlgAguarde.IsOpen = true;
            erro = "";

            // The IsBusy guard stops a second click from starting the worker again while a run is
            // still in progress.
            if (!bw.IsBusy)
            {
                bw.RunWorkerAsync();
                btnAtualizar.IsEnabled = false;
            }
        }
        /// <summary>
        /// Returns true, after warning the user, when any process with either name is running.
        /// </summary>
        private bool VerificaProcessosExecutando()
        {
            // Recupera a lista de processos em execução em cada chamada deste método.
            var processos = Process.GetProcessesByName("megasale");
            var processos2 = Process.GetProcessesByName("vendas");
            if (processos.Length > 0 || processos2.Length > 0)
            {
                MessageBox.Show("É necessário fechar o MegaSale e o PDV para continuar", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                return true;
            }

            return false;
        }

        private void Bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Re-reads the version from the database, so the label shows the last release that was
            // fully installed even when a later one failed.
            lblVersaoAtual.Text = $"Versão Atual: {versaoAtual}";
            dlgAguarde.IsOpen = false;

            if (string.IsNullOrEmpty(erro))
            {
                lblStatus.Text = "Atualização concluída!";
                lblStatus.Foreground = System.Windows.Media.Brushes.Green;
            }
            else
            {
                lblStatus.Text = "Erro ao atualizar o sistema.";
                lblStatus.Foreground = System.Windows.Media.Brushes.Red;
                MessageBox.Show("Ocorreu o seguinte erro: " + erro, "Erro na atualização", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// ProgressChanged runs on the thread that started the worker, so the value reported by the
        /// worker (a version number) is persisted here after each finished release.
        /// </summary>
        private void Bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            versaoAtual = e.ProgressPercentage;
        }

        private void Bw_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                BackgroundWorker worker = (BackgroundWorker)sender;
                // Ascending order applies releases one after another, so each release's backup
                // goes into the folder of the version just before it.
                lista = lista.OrderBy(x => x.Versao).ToList();

                foreach (Model.Atualizacao item in lista)
                {
                    update = item;
                    // Releases at or below the stored version are skipped, so a rerun after a
                    // failure resumes with the first uninstalled release.
                    if (update.Versao > versaoAtual)
                    {
                        // Empties Temp, leaves an empty Temp/zip, and makes sure
                        // HistoricoVersoes/{Versao-1} exists before anything is backed up there.
                        OrganizaDiretorios(update.Versao);

                        //Para cada update executamos este bloco de códigos
                        client.DownloadFile($"{urlBase}{update.Versao}.zip", $"{pathLocal}Temp/{update.Versao}.zip");
                        // The archive is unpacked directly into Temp, so each entry in Arquivos is
                        // expected at Temp/{Nome}.
                        ZipFile.ExtractToDirectory($"{pathLocal}Temp/{update.Versao}.zip", pathLocal + "Temp");
                        File.Delete($"{pathLocal}Temp/{update.Versao}.zip");

                        foreach (Model.Arquivo file in update.Arquivos)
                        {
                            // Rejects a Nome that resolves outside Temp, and a Caminho that
                            // resolves outside the application folder; the thrown IOException ends
                            // the whole run through the catch below.
                            VerificarCaminho(pathLocal + "Temp", pathLocal + "Temp/" + file.Nome);
                            if (!string.IsNullOrEmpty(file.Caminho))
                            {
                                VerificarCaminho(pathLocal, pathLocal + file.Caminho + "/");
                            }

                            if (file.Nome.Contains(".zip"))
                            {
                                ZipFile.ExtractToDirectory(pathLocal + "Temp/" + file.Nome, pathLocal + "Temp/zip");
                                File.Delete(pathLocal + "Temp/" + file.Nome);

                                if (string.IsNullOrEmpty(file.Caminho))
                                {
                                    // Example: Versao 5 and Nome "Relatorios.zip" back up
                                    // {app}/Relatorios into HistoricoVersoes/4/Relatorios, delete
                                    // it, then copy Temp/zip/Relatorios into {app}/Relatorios. Any
                                    // earlier backup is deleted first because CopiarDiretorio
                                    // refuses to overwrite files.
                                    var pasta = pathLocal + file.Nome.Replace(".zip", "");
                                    if (Directory.Exists($"{pathLocal}HistoricoVersoes/{update.Versao - 1}/{file.Nome.Replace(".zip", "")}"))
                                    {
                                        Directory.Delete($"{pathLocal}HistoricoVersoes/{update.Versao - 1}/{file.Nome.Replace(".zip", "")}", true);
                                    }

                                    if (Directory.Exists(pasta))
                                    {
                                        CopiarDiretorio(pasta, $"{pathLocal}HistoricoVersoes/{update.Versao - 1}/{file.Nome.Replace(".zip", "")}", true);
                                        Directory.Delete(pasta, true);
                                    }

                                    CopiarDiretorio(pathLocal + "Temp/zip/" + file.Nome.Replace(".zip", ""), pathLocal + "/" + file.Nome.Replace(".zip", ""), true);
                                }
                                else
                                {
                                    var pasta = pathLocal + file.Caminho + "/" + file.Nome.Replace(".zip", "");
                                    // Creating the folder when it is missing lets CopiarDiretorio
                                    // below run without throwing DirectoryNotFoundException. Here
                                    // the backup folder keeps the .zip name.
                                    if (!Directory.Exists(pasta))
                                    {
                                        Directory.CreateDirectory(pasta);
                                    }

                                    if (Directory.Exists($"{pathLocal}HistoricoVersoes/{update.Versao - 1}/{file.Nome}"))
                                    {
                                        Directory.Delete($"{pathLocal}HistoricoVersoes/{update.Versao - 1}/{file.Nome}", true);
                                    }

                                    CopiarDiretorio(pasta, $"{pathLocal}HistoricoVersoes/{update.Versao - 1}/{file.Nome}", true);
                                    Directory.Delete(pasta, true);

                                    // Moves everything extracted into Temp/zip under
                                    // {app}/{Caminho}, overwriting same-named files, and removes
                                    // Temp/zip.
                                    MoverDiretorio(pathLocal + "Temp/zip", pathLocal + file.Caminho);
                                }
                            }
                            else
                            {
                                string caminho;
                                if (string.IsNullOrEmpty(file.Caminho))
                                {
                                    caminho = pathLocal + file.Nome;
                                }
                                else
                                {
                                    if (!Directory.Exists(pathLocal + file.Caminho))
                                    {
                                        Directory.CreateDirectory(pathLocal + file.Caminho);
                                    }
                                    caminho = pathLocal + file.Caminho + "/" + file.Nome;
                                }

                                // The old file is copied to history and then deleted, because
                                // File.Move fails when the destination already exists.
                                if (File.Exists(caminho))
                                {
                                    File.Copy(caminho, $"{pathLocal}HistoricoVersoes/{update.Versao - 1}/{file.Nome}", true);
                                    File.Delete(caminho);
                                }

                                File.Move(pathLocal + "Temp/" + file.Nome, caminho);
                            }
                        }

                        // Reported only after every file of the release is in place, so the saved
                        // version never advances past a partly applied release.
                        worker.ReportProgress(update.Versao);
                    }
                }
            }
            catch (Exception ex)
            {
                // The first failure stops the loop; releases already reported stay recorded as
                // installed.
                erro = ex.Message;
            }
        }

        private static void VerificarCaminho(string baseDir, string caminho)
        {
            // A separator is appended to the root so that a sibling such as "{app}/Temp2/x" does
            // not pass as inside "{app}/Temp". The prefix comparison ignores case.
            string raiz = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string completo = Path.GetFullPath(caminho);
            if (!completo.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Caminho de arquivo inválido na atualização: " + caminho);
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
