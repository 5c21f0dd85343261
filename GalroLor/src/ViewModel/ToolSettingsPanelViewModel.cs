/*
 * Keeps the list of saved tool settings names and the chosen name, and turns load and save
 * requests into calls on the shared camera manager. A name becomes a file name by adding .xml.
 * Loading pushes the settings into the active camera and filter wheel, then into the control
 * panel. Saving refreshes the name list so a new name shows up.
 */
using System;
using System.Collections.ObjectModel;
using CalteBex.Mvvm;
using DrataNo;
using ZalneNia;

namespace GalroLor.ViewModel
{
    /// <summary>
    /// Named tool settings: lists the settings files saved under a name, saves the current
    /// settings under a name and loads a named file back into the active camera and the control
    /// panel.
    /// </summary>
    public class ToolSettingsPanelViewModel : ObservableProperties
    {
        private FliProCameraManager fliProCameraManager = FliProCameraManager.Instance;
        private ObservableCollection<StringListEntry> _ToolSettingsNameList = new ObservableCollection<StringListEntry>();
        private string _ToolSettingsName = String.Empty;

        public ToolSettingsPanelViewModel()
        {
            // Filled once here; after that, only a save refreshes it.
            ToolSettingsNameList = fliProCameraManager.GetToolSettingsNameList();
        }

        public ObservableCollection<StringListEntry> ToolSettingsNameList
        {
            get { return _ToolSettingsNameList; }
            set { SetValue(ref _ToolSettingsNameList, value); }
        }

        public string ToolSettingsName
        {
            get { return _ToolSettingsName; }
            set { SetValue(ref _ToolSettingsName, value); }
        }

        public void LoadToolSettings()
        {
            // An empty name does nothing, so no file named just .xml is read or written.
            if (String.IsNullOrEmpty(ToolSettingsName)) return;

            // The camera and control panel are updated only when the manager reports that the file
            // loaded.
            if (fliProCameraManager.LoadToolSettings(ToolSettingsName + ".xml", true))
            {
                fliProCameraManager.PopulateCameraWithToolSettings(fliProCameraManager.ActiveCamera, fliProCameraManager.ActiveFilterWheel, fliProCameraManager.UseSavedSettings);
                ControlPanelViewModel.Instance.PopulateWithToolSettings();
            }
        }

        public void SaveToolSettings()
        {
            if (String.IsNullOrEmpty(ToolSettingsName)) return;

            fliProCameraManager.UpdateToolSettings(false);
            fliProCameraManager.SaveToolSettings(ToolSettingsName + ".xml", true);
            ToolSettingsNameList = fliProCameraManager.GetToolSettingsNameList();
        }
    }
}
