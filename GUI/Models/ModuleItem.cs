/*
 * Wraps a device module and an optional firmware image as a bindable item for an Avalonia view. It
 * reports how the firmware's date compares with the module's and gives a display name taken from
 * application resources.
 */
namespace GUI.Models;

using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia;
using WelmeDor;

public class ModuleItem : INotifyPropertyChanged
    {
        private HexFirmware _hexFirmware;
        private Module _module;

        public ModuleItem(Module module, HexFirmware firmware = null)
        {
            _module = module;
            _hexFirmware = firmware;
        }

        public Module Module
        {
            get => _module;
            set { _module = value; this.OnPropertyChanged(); }
        }

        public HexFirmware Firmware
        {
            get => _hexFirmware;
            set
            {
                _hexFirmware = value;
                this.OnPropertyChanged();
            }
        }

        public FirmwareState FirmwareState
        {
            get
            {
                if (this.Firmware == null)
                {
                    return FirmwareState.NO;
                }

                // A module dated earlier than the firmware's applicable module gets NEW, a later
                // one gets OLD, and equal dates get SAME.
                if (Module.FirmwareDate < Firmware.ApplicableModule.FirmwareDate)
                {
                    return FirmwareState.NEW;
                }

                return Module.FirmwareDate > Firmware.ApplicableModule.FirmwareDate ? FirmwareState.OLD : FirmwareState.SAME;
            }
        }

        public string LocalizedName
        {
            get
            {
                // The three listed types are looked up by resource key in the running application,
                // so Application.Current must be set. Any other type falls back to its enum name.
                return _module.Type switch
                {
                    ModuleType.BC01 => Application.Current.Resources["nameModuleBC"].ToString(),
                    ModuleType.ETHERNET => Application.Current.Resources["nameModuleEthernet"].ToString(),
                    ModuleType.RS_485 => Application.Current.Resources["nameModuleRS485"].ToString(),
                    _ => _module.Type.ToString()
                };
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            // FirmwareState has no setter and is computed from both Module and Firmware, so every
            // change also re-announces it for bound views.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.FirmwareState)));
        }
    }
