/*
 * Scans the subfolders of a chosen folder and, for each group of folders that share a name apart
 * from a "version=" token, moves every version except the highest into an "Old_Version_Temp"
 * subfolder. Scan parses the folder names into m_DicComponents and binds the grid to it. Clean
 * snapshots the path into currentPath, disables the controls and starts the BackgroundWorker. Its
 * DoWork does the moves and reports progress, and its completion handler re-enables the controls.
 * Clean works on whatever the last scan built, so a scan must come first. Updates to the UI from
 * the worker thread go through Dispatcher.BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace vs2017_oldversion_clean
{
    /// <summary>
    /// One grid row: a component name and every folder found for it, keyed by parsed version.
    /// </summary>
    class ComponentInfo
    {
        public string cName
        {
            get;
            set;
        }
        public string cDesc
        {
            // Builds the count line, then one "token -> path" line per version in ascending
            // version order, because the dictionary is sorted.
            get
            {
                string result = "";
                result += "cnt:" + 
                    this.m_DicVersions.Count.ToString() + "\r\n";

                foreach (var item in this.m_DicVersions)
                {
                    result += item.Value.Item1 + " -> " + item.Value.Item2 + "\r\n";
                }


                return result;
            }
        }
        public string cOperate
        {
            get;
            set;
        }

        
        /// <summary>
        /// The key is a parsed Version, so ordering is numeric (1.10.0 sorts after 1.9.0). Item1 is
        /// the lowercased "version=..." token and Item2 is the full folder path. Adding a version
        /// that is already present throws.
        /// </summary>
        public SortedDictionary<Version, Tuple<string, string>> m_DicVersions = new SortedDictionary<Version, Tuple<string, string>>();
    }

    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private System.ComponentModel.BackgroundWorker m_BackgroundWorker;
        private string outputDir = "Old_Version_Temp";
        /// <summary>
        /// The key is the folder name with the version token removed, and each remaining token is
        /// followed by a comma.
        /// </summary>
        SortedDictionary<string, ComponentInfo> m_DicComponents = new SortedDictionary<string, ComponentInfo>();

        /// <summary>
        /// Set from txtPath in btnClean_Click so the worker thread never reads the text box.
        /// </summary>
        private string currentPath = "";
        public MainWindow()
        {
            this.InitializeComponent();

            m_BackgroundWorker = new System.ComponentModel.BackgroundWorker();
            m_BackgroundWorker.WorkerReportsProgress = true;
            m_BackgroundWorker.WorkerSupportsCancellation = true;
            m_BackgroundWorker.DoWork +=M_BackgroundWorker_DoWork;
            m_BackgroundWorker.ProgressChanged +=M_BackgroundWorker_ProgressChanged;
            m_BackgroundWorker.RunWorkerCompleted +=M_BackgroundWorker_RunWorkerCompleted;


        }

        /// <summary>
        /// Re-enables the controls that btnClean_Click disabled. On error, the bar keeps its last
        /// partial value.
        /// </summary>
        private void M_BackgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            this.btnClean.IsEnabled = true;
            this.btnSelectDir.IsEnabled = true;
            this.btnScan.IsEnabled = true;
            this.txtPath.IsReadOnly = false;

            if (e.Error != null)
            {
                this.addMessage("移动失败：" + e.Error.Message);
                return;
            }

            this.moveProgressBar.Value = this.moveProgressBar.Maximum;

        }

        /// <summary>
        /// ProgressPercentage carries the number of components processed, not a percent. This
        /// matches the bar Maximum, which is set to the component count.
        /// </summary>
        private void M_BackgroundWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            var progress = e.ProgressPercentage;

            this.Dispatcher.BeginInvoke(new Action(
                () =>
                {
                    this.moveProgressBar.Value = progress;
                }));
            
        }

        /// <summary>
        /// Runs on the worker thread and reads m_DicComponents and currentPath, which were set on
        /// the UI thread before the run started.
        /// </summary>
        private void M_BackgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            System.ComponentModel.BackgroundWorker worker = sender as System.ComponentModel.BackgroundWorker;

            string destDir = System.IO.Path.Combine(currentPath, this.outputDir);

            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }
            // Counts every component, including skipped single-version ones. With components at
            // positions 1 and 4 having several versions, the reported values jump 1 then 4.
            int progress = 0;
            foreach (var item in this.m_DicComponents)
            {

                progress++;

                // A component with one version has nothing older to move.
                if (item.Value.m_DicVersions.Count >1)
                {
   
                    var srcs = "move\r\n";
                    int cnt = 0;
                    foreach (var item2 in item.Value.m_DicVersions)
                    {

                        var fromDir = item2.Value.Item2;

                        // The folder keeps its own full name under the output directory.
                        string toDir = System.IO.Path.Combine(destDir, new DirectoryInfo(fromDir).Name);

                        MoveDir(fromDir, toDir);

                        srcs += string.Format("src:{0}\r\ndst:{1}\r\n", fromDir, toDir);

                        cnt++;
                        // Stops one short of the end so the highest version stays. For versions
                        // 1.0, 1.2 and 2.0, it moves 1.0 and 1.2, breaks at cnt 2 and leaves 2.0.
                        if (cnt == item.Value.m_DicVersions.Count - 1)
                        {
                            break;
                        }
                    }
                    // Records the src/dst pairs in the grid. The refresh is dispatched because
                    // grid items belong to the UI thread.
                    item.Value.cOperate = srcs;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            this.dataGridComponents.Items.Refresh();
                        }));

                    var message = string.Format(" Move {0}/{1} ,{2}", progress , m_DicComponents.Count, srcs.Replace("\r\n",","));
                    this.addMessage(message);

                    worker.ReportProgress(progress);
                }
            }
        }
        

        private void btnSelectDir_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.txtPath.Text = dlg.SelectedPath;
            }
        }

        private void btnScan_Click(object sender, RoutedEventArgs e)
        {
            

            DirectoryInfo[] dirs;
            try
            {
                DirectoryInfo rootDir = new DirectoryInfo(this.txtPath.Text);

                dirs = rootDir.GetDirectories();
            }
            catch (Exception se)
            {
                this.addMessage("读取目录失败：" + se.Message);
                return;
            }


            m_DicComponents.Clear();

            foreach (var item in dirs)
            {

                // Skips the output folder case-insensitively so folders that were already moved
                // aren't grouped again.
                if (item.Name.ToLower() == outputDir.ToLower())
                {
                    continue;
                }


                // For example, "Foo,Version=1.2.0,Culture=neutral" gives componentName
                // "Foo,Culture=neutral," and version "version=1.2.0". If several version tokens
                // appear, the last one wins.
                var tokens = item.Name.Split(new char[] { ',' });

                string componentName = "";
                string version = "";

                foreach (var item2 in tokens)
                {
                    if (!item2.ToLower().StartsWith("version="))
                    {
                        componentName += item2 + ",";
                    }
                    else
                    {
                        version = item2.ToLower();
                    }
                }

                // Folders without a version token are ignored.
                if (version != "")
                {
                    if (m_DicComponents.ContainsKey(componentName))
                    {

                        // vs[1] is the text between the first and second '='. The Version
                        // constructor throws on text it can't parse, and nothing in this handler
                        // catches that.
                        var vs = version.Split(new char[] { '=' });

                        m_DicComponents[componentName].m_DicVersions.Add(
                            new Version(vs[1]), new Tuple<string, string>(version, item.FullName));
                    }
                    else
                    {

                        var vs = version.Split(new char[] { '=' });

                        var newComponent = new ComponentInfo() { cName = componentName };

                        newComponent.m_DicVersions.Add(
                            new Version(vs[1]), new Tuple<string, string>(version, item.FullName));

                        m_DicComponents.Add(componentName, newComponent);
                    }
                }
            }

            // The grid shows the dictionary's value collection in component-name order.
            this.dataGridComponents.ItemsSource = m_DicComponents.Values;

            this.dataGridComponents.Items.Refresh();

            this.addMessage("读取到记录数：" + m_DicComponents.Count);
            
        }

        private void btnClean_Click(object sender, RoutedEventArgs e)
        {
            currentPath = this.txtPath.Text;
            this.btnClean.IsEnabled = false;
            this.btnSelectDir.IsEnabled = false;
            this.btnScan.IsEnabled = false;
            this.txtPath.IsReadOnly = true;

            // Matches the per-component progress counter in DoWork, so the bar fills when every
            // component has been visited.
            this.moveProgressBar.Maximum = m_DicComponents.Count;
            this.moveProgressBar.Value = 0;
            m_BackgroundWorker.RunWorkerAsync();


            
        }


        /// <summary>
        /// Moves, rather than copies, every file with File.Move, then recurses into the subfolders
        /// to rebuild the same tree under toDir. A missing source folder is a no-op.
        /// </summary>
        public void CopyDir(string fromDir, string toDir)
        {
            if (!Directory.Exists(fromDir))
            {
                return;
            }

            if (!Directory.Exists(toDir))
            {
                try
                {
                    Directory.CreateDirectory(toDir);
                }
                catch (Exception se)
                {
                    this.addMessage("创建目标目录失败：" + se.Message);

                }
            }

            string[] files = Directory.GetFiles(fromDir);

            foreach (string fromFile in files)
            {
                string fileName = System.IO.Path.GetFileName(fromFile);
                string toFile = System.IO.Path.Combine(toDir, fileName);


                // File.Move fails when the destination exists, so a same-named file already at the
                // target is deleted and replaced.
                if (File.Exists(toFile))
                {
                    File.Delete(toFile);
                }
                File.Move(fromFile, toFile);
            }

            string[] fileDirs = Directory.GetDirectories(fromDir);

            foreach (string fromFileDir in fileDirs)
            {
                string dirName = System.IO.Path.GetFileName(fromFileDir);
                string toFileDir = System.IO.Path.Combine(toDir, dirName);
                CopyDir(fromFileDir, toFileDir);
            }
        }

        /// <summary>
        /// Once CopyDir has moved all the files out, the recursive Directory.Delete removes the now
        /// file-less source tree.
        /// </summary>
        public void MoveDir(string fromDir, string toDir)
        {
            if (!Directory.Exists(fromDir))
                return;

            CopyDir(fromDir, toDir);

            Directory.Delete(fromDir, true);

        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Defaults the path to the folder containing the running executable.
            var nowPath = System.IO.Path.GetDirectoryName(this.GetType().Assembly.Location);
            this.txtPath.Text = nowPath;
        }

        /// <summary>
        /// Safe to call from the worker thread because the append is queued to the UI dispatcher.
        /// The timestamp is taken when the queued delegate runs, not when addMessage is called.
        /// </summary>
        private void addMessage(string msg)
        {
            this.Dispatcher.BeginInvoke(new Action(
                () =>
                {
                    var text = DateTime.Now.ToString("HH:mm:ss.fff ") + msg+"\r\n";

                    this.txtLogMessage.AppendText(text);

                }));

        }


    }
}
