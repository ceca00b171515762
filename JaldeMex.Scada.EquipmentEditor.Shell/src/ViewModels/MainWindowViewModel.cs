/*
 * Opens the last used project on a BackgroundWorker, then builds the equipment-type and equipment
 * editor view models on completion. It combines their dirty state into its own and can launch the
 * external equipment generator. Loading stays true from construction until the project is loaded
 * and both editors exist. UpgradeRequiredMessageBoxAction and GeneratedItemMessageBoxAction are
 * called without null checks, so they must be set before loading completes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using JaldeMex.Scada.EquipmentEditor.Model;
using JaldeMex.Scada.EquipmentEditor.Model.Dbf;
using JaldeMex.Scada.EquipmentEditor.Shell.Resources;

namespace JaldeMex.Scada.EquipmentEditor.Shell.ViewModels
{
    internal class MainWindowViewModel : ViewModelBase
    {
        private EquipmentEditorViewModel _equipmentEditorVm;
        private EquipmentTypeEditorViewModel _equipmentTypeEditorVm;
        private readonly String _equipGenPath;
        private readonly String _iniPath;
        private String _projectPath;
        private String _projectName;
        private bool _loading;
        private readonly BackgroundWorker loadBackgroundWorker;

        public Action UpgradeRequiredMessageBoxAction;
        public Action GeneratedItemMessageBoxAction;

        public MainWindowViewModel(TorlerenIni ini)
        {
            // The worker starts before the two paths below are set; only UpdateEquipment reads
            // them. WorkerSupportsCancellation allows a cancel through LoadBackgroundWorker, and a
            // cancelled run skips all setup in the completion handler.
            Loading = true;
            loadBackgroundWorker = new BackgroundWorker();
            this.loadBackgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(loadBackgroundWorker_DoWork);
            this.loadBackgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(loadBackgroundWorker_Completed);
            this.loadBackgroundWorker.WorkerSupportsCancellation = true;
            this.loadBackgroundWorker.WorkerReportsProgress = false;
            loadBackgroundWorker.RunWorkerAsync(ini);
            _equipGenPath = Path.Combine(ini.BinPath, "EquipGen.exe");
            _iniPath = ini.IniPath;
        }

        private void loadBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            
            // Runs off the UI thread. It opens the project path stored under
            // CTEDIT/LASTDATABASEPATH in the ini and passes the project on through e.Result.
            var ini = e.Argument as TorlerenIni;
            var dbfOps = new DbfOperations(ini);
            var genieBrowser = new GenieBrowser();
            var target = TorlerenProject.Open(ini.ReadParameter("CTEDIT", "LASTDATABASEPATH"),
                            ini, dbfOps, genieBrowser);
            e.Result = target;

        }

        private void loadBackgroundWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!e.Cancelled)
            {
                // A load failure is rethrown here, in the completion handler, instead of being
                // lost inside the worker.
                if (e.Error != null)
                    throw (e.Error);

                var target = e.Result as TorlerenProject;
                // The upgrade prompt is shown before any editor view model is built.
                if (target.IsUpgradeRequired)
                {
                    UpgradeRequiredMessageBoxAction();
                }

                // The type editor is built first because the equipment editor takes it as a
                // dependency. Both report IsDirty to this view model.
                EquipmentTypeEditorVm = new EquipmentTypeEditorViewModel(target);
                EquipmentTypeEditorVm.PropertyChanged += OnViewModelPropertyChanged;
                EquipmentEditorVm = new EquipmentEditorViewModel(target, _equipmentTypeEditorVm);
                EquipmentEditorVm.PropertyChanged += OnViewModelPropertyChanged;
                _projectPath = target.ProjectPath;
                _projectName = target.Name;
                OnPropertyChanged(() => MainWindowTitle);
                Loading = false;
                // The prompt about generated items appears only after Loading is cleared, and only
                // if a type in any project has items generated by the equipment editor.
                if (EquipmentTypeEditorVm.AllProjects.Any(p => p.Types.Any(t => t.Type.HasItemsGeneratedByEquipmentEditor)))
                {
                    GeneratedItemMessageBoxAction();
                }
            }

        }


        public String MainWindowTitle
        {
            get
            {
                // For a project named "Plant" the title becomes "Plant - " followed by the base
                // title; before loading it is the base title alone.
                return _projectName != null ? _projectName + " - " + Strings.MainWindow_Title : Strings.MainWindow_Title;
            }
        }

        public bool Loading
        {
            get { return _loading; }
            set { SetProperty(ref _loading, value, () => Loading); }
        }

        public EquipmentEditorViewModel EquipmentEditorVm
        {
            get { return _equipmentEditorVm; }
            private set { SetProperty(ref _equipmentEditorVm, value, () => EquipmentEditorVm); }
        }

        public EquipmentTypeEditorViewModel EquipmentTypeEditorVm
        {
            get { return _equipmentTypeEditorVm; }
            private set { SetProperty(ref _equipmentTypeEditorVm, value, () => EquipmentTypeEditorVm); }
        }

        public BackgroundWorker LoadBackgroundWorker
        {
            get { return loadBackgroundWorker; }
        }

        public void UpdateEquipment()
        {
            var p = new ProcessStartInfo();
            p.FileName = _equipGenPath;
            // "/I" is directly followed by the quoted ini path, then the quoted project name and
            // project path. Process.Start does not wait for the generator to exit.
            p.Arguments = "/I" + QuoteArgument(_iniPath) + " " + QuoteArgument(_projectName) + " " + QuoteArgument(_projectPath);
            Process.Start(p);
        }

        private static string QuoteArgument(string value)
        {
            // Null becomes an empty quoted argument. Embedded quotes are removed, and trailing
            // backslashes are doubled so the closing quote is not escaped; for example C:\Proj\
            // becomes "C:\Proj\\".
            if (value == null)
                return "\"\"";

            value = value.Replace("\"", string.Empty);
            int trailingBackslashes = value.Length - value.TrimEnd('\\').Length;
            return "\"" + value + new string('\\', trailingBackslashes) + "\"";
        }

        public void Save()
        {
            // The type editor is saved before the equipment editor.
            EquipmentTypeEditorVm.Save();
            EquipmentEditorVm.Save();
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == "IsDirty")
            {
                // The window is dirty while either editor is dirty, and becomes clean only when
                // both are.
                IsDirty = EquipmentEditorVm.IsDirty || EquipmentTypeEditorVm.IsDirty;
            }
        }
    }
}
