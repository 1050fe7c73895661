/*
 * Drives the main window of a device firmware tool. It wraps a ZenlaliaWorker created in the
 * constructor and turns the worker's progress, trace, operation-started and connection-lost events
 * into updates of controls that the view assigns to this object. It also exposes commands to scan
 * the device, load a firmware file, and validate or write one module's firmware. Worker events are
 * posted to the UI thread through Dispatcher.UIThread.Post. Trace messages collect in a shared
 * buffer that is written to the log only when a validate or write throws, and is cleared after
 * every such operation. The view handles dialogs through three ReactiveUI interactions.
 */
using WelmeDor;
using WelmeDor.Exceptions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DynamicData;
using GUI.Models;
using NLog;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace GUI.ViewModels
{
    public class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Localized texts are read from application resources once, when the view model is
        /// constructed, so Application.Current must already hold these keys at that point.
        /// </summary>
        private string msgALCBNotFound = Application.Current.Resources["msgALCBNotFound"].ToString();
        private string msgCriticalValidationError = Application.Current.Resources["msgCriticalValidationError"].ToString();
        private string msgWriteNoFirmware = Application.Current.Resources["msgWriteNoFirmware"].ToString();
        /// <summary>
        /// These four status words are fixed strings rather than resources; each fills the third
        /// placeholder of infoTextTemplate.
        /// </summary>
        private string msgSuccess = "успешно";
        private string msgAborted = "прервано";
        private string msgFailed = "ошибка";
        private string msgInProgress = "в процессе";

        private string opValidation = Application.Current.Resources["opValidation"].ToString();
        private string opValidationBase = Application.Current.Resources["opValidationBase"].ToString();
        private string opValidationEthernetBoot = Application.Current.Resources["opValidationEthernetBoot"].ToString();
        private string opErasing = Application.Current.Resources["opErasing"].ToString();
        private string opErasingBase = Application.Current.Resources["opErasingBase"].ToString();
        private string opErasingBootload = Application.Current.Resources["opErasingBootload"].ToString();
        private string opErasingEthernetBoot = Application.Current.Resources["opErasingEthernetBoot"].ToString();
        private string opWriting = Application.Current.Resources["opWriting"].ToString();
        private string opWritingBase = Application.Current.Resources["opWritingBase"].ToString();
        private string opWritingBootload = Application.Current.Resources["opWritingBootload"].ToString();
        private string opWritingEthernetBoot = Application.Current.Resources["opWritingEthernetBoot"].ToString();
        /// <summary>
        /// infoTextTemplate is formatted with three arguments: operation text, module localized
        /// name, status word.
        /// </summary>
        private string infoTextTemplate = Application.Current.Resources["infoTextTemplate"].ToString();
        private string msgConnectionLost = Application.Current.Resources["msgConnectionLost"].ToString();
        private string msgShortWarningWrite = Application.Current.Resources["msgShortWarningWrite"].ToString();
        private string msgShortWarningValidation = Application.Current.Resources["msgShortWarningValidation"].ToString();

        private ZenlaliaWorker _worker;
        private NLog.ILogger _logger;
        /// <summary>
        /// Filled by the worker's trace event during an operation; ValidateFirmware and
        /// WriteFirmware log its contents only on failure and clear it in their finally blocks
        /// either way.
        /// </summary>
        private List<string> _traceInfoBuffer;
        /// <summary>
        /// _firmwarePath asks the view for a file (null means none chosen), _burnAlert asks for
        /// confirmation before writing, and _chooseFirmwareAlert shows a message; the view
        /// registers the handlers.
        /// </summary>
        private Interaction<Unit, IStorageFile> _firmwarePath;
        private Interaction<Unit, bool> _burnAlert;
        private Interaction<string, Unit> _chooseFirmwareAlert;

        public ObservableCollection<ModuleItem> Modules { get; }
        public ReactiveCommand<ModuleItem, Unit> ValidateFirmwareCommand { get; }
        public ReactiveCommand<ModuleItem, Unit> WriteFirmwareCommand { get; }
        public ReactiveCommand<Unit, Unit> ScanDeviceCommand { get; }
        public ReactiveCommand<Unit, Unit> LoadFirmwareCommand { get; }
        public Interaction<Unit, IStorageFile> FirmwarePath { get => _firmwarePath; }
        public Interaction<Unit, bool> BurnAlert { get => _burnAlert; }
        public Interaction<string, Unit> ChooseFirmwareAlert { get => _chooseFirmwareAlert; }
        /// <summary>
        /// Controls are assigned by the view rather than bound; although nullable, they are
        /// dereferenced with ! in handlers and commands, so they must be set before any command
        /// runs or worker event arrives.
        /// </summary>
        public ProgressBar? ProgressBar { get; set; }
        public TextBlock? InfoBlock { get; set; }
        public TextBlock? WarningInfoBlock { get; set; }
        public Image? ScanCompletedImg { get; set; }
        /// <summary>
        /// Disabled for the whole of a validate or write and re-enabled afterwards; a null set is
        /// simply skipped.
        /// </summary>
        public IEnumerable<InputElement>? CriticalInputs { get; set; }

        private bool _isFirmwareLoaded = false;
        /// <summary>
        /// Set to true only by a successful LoadFirmware and never reset here.
        /// </summary>
        public bool IsFirmwareLoaded { get { return _isFirmwareLoaded; } set { this.RaiseAndSetIfChanged(ref _isFirmwareLoaded, value); } }

        public MainWindowViewModel()
        {
            _logger = LogManager.GetCurrentClassLogger();
            _traceInfoBuffer = new List<string>();
            // Validate and write are task-based commands, so ReactiveUI blocks re-execution while
            // one is running; LoadFirmware is async void, so its command finishes at the first
            // await without waiting for the dialog.
            ValidateFirmwareCommand = ReactiveCommand.CreateFromTask<ModuleItem>(ValidateFirmware);
            WriteFirmwareCommand = ReactiveCommand.CreateFromTask<ModuleItem>(WriteFirmware);
            ScanDeviceCommand = ReactiveCommand.Create(ScanDevice);
            LoadFirmwareCommand = ReactiveCommand.Create(LoadFirmware);
            _firmwarePath = new Interaction<Unit, IStorageFile>();
            _burnAlert = new Interaction<Unit, bool>();
            _chooseFirmwareAlert = new Interaction<string, Unit>();
            Modules = new ObservableCollection<ModuleItem>();

            // If the worker cannot be created, the real exception is logged and replaced by one
            // carrying msgALCBNotFound, so construction fails before any event handlers are
            // attached.
            try
            {
                _worker = ZenlaliaWorker.Initialize();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                throw new Exception(msgALCBNotFound);
            }

            // The worker may report progress from its own thread, so all control updates are
            // posted to the UI thread. Operations collapse to three generic labels here (validate,
            // erase, write); an unlisted operation throws inside the posted action.
            ZenlaliaWorker.DataTransmitProgressHandler progressHandler = (Operation operation, uint current, uint max) =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    string operationString;
                    switch (operation)
                    {
                        case Operation.VALIDATE_BASE:
                        case Operation.VALIDATE_ETHERNETBOOT:
                            operationString = opValidation;
                            break;
                        case Operation.ERASE_BASE:
                        case Operation.ERASE_BOOTLOAD:
                        case Operation.ERASE_ETHERNETBOOT:
                            operationString = opErasing;
                            break;
                        case Operation.WRITE_BASE:
                        case Operation.WRITE_BOOTLOAD:
                        case Operation.WRITE_ETHERNETBOOT:
                            operationString = opWriting;
                            break;
                        default:
                            throw new NotImplementedException();
                    }

                    // Maximum and Value take the worker's raw counters, and {1:0} is the progress
                    // bar's percentage placeholder; for example, current 512 of max 2048 shows the
                    // label followed by "25 %".
                    ProgressBar!.Maximum = max;
                    ProgressBar.Value = current;
                    ProgressBar.ProgressTextFormat = $"{operationString}: {{1:0}} %";
                });
            };

            // Messages are only appended, not posted to the UI thread; they reach the log only if
            // the running validate or write throws.
            ZenlaliaWorker.TraceInfoHandler traceInfoHandler = (string msg) =>
            {
                _traceInfoBuffer.Add(msg);
            };

            // Unlike the progress text, the info line uses the specific operation text from
            // MatchOperationString together with the module's name and the in-progress word.
            ZenlaliaWorker.OperationStartedHandler operationStartedHandler = (Operation operation, ModuleType moduleType) =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    string operationString = MatchOperationString(operation);
                    // First() throws if no listed module has this type, which happens for PC_USB
                    // because FillModules leaves it out.
                    InfoBlock!.Text = string.Format(infoTextTemplate, operationString, Modules.First(m => m.Module.Type == moduleType).LocalizedName, msgInProgress);
                });
            };

            _worker.DataTransmitProgressEvent += progressHandler;
            _worker.TraceInfoEvent += traceInfoHandler;
            _worker.OperationStartedEvent += operationStartedHandler;

            // On a USB detach during in-memory processing, the module list is kept, and the bar
            // text becomes the connection-lost message unless the bar already reached its maximum.
            // Otherwise the list, the bar and the scan indicator are reset. Power-down clears the
            // list and hides the indicator but leaves the bar alone; other reasons change nothing.
            _worker.ConnectionLostEvent += (ZenlaliaWorker.ConnectionLostReason reason) =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (reason == ZenlaliaWorker.ConnectionLostReason.USB_DETACHED)
                    {
                        if (_worker.InMemoryProcessing)
                        {
                            if (ProgressBar!.Value < ProgressBar.Maximum)
                            {
                                ProgressBar!.ProgressTextFormat = msgConnectionLost;
                            }
                        }
                        else
                        {
                            Modules.Clear();
                            ProgressBar!.Value = 0;
                            ProgressBar.ProgressTextFormat = string.Empty;
                            ScanCompletedImg!.IsVisible = false;
                        }
                    }
                    else if (reason == ZenlaliaWorker.ConnectionLostReason.POWER_DOWN)
                    {
                        Modules.Clear();
                        ScanCompletedImg!.IsVisible = false;
                    }
                });
            };
        }

        /// <summary>
        /// The result is tri-state: true or false comes from the worker, and null means the call
        /// threw. In that case the buffered trace and the exception are logged, the module list is
        /// cleared and msgCriticalValidationError is shown instead of a formatted status.
        /// </summary>
        private async Task<Unit> ValidateFirmware(ModuleItem item)
        {
            // Without firmware for the module, the view shows a message and nothing else happens,
            // so inputs are never disabled on this path.
            if (item.FirmwareState == FirmwareState.NO)
            {
                await _chooseFirmwareAlert.Handle(msgWriteNoFirmware);
                return Unit.Default;
            }

            SwitchCriticalInputsEnable(false);
            WarningInfoBlock!.Text = msgShortWarningValidation;
            bool? result = null;
            try
            {
                // Runs on a thread-pool thread so the UI stays responsive; the awaits resume on
                // the UI thread, where controls are touched again.
                result = await Task.Run(() => _worker.ValidateBaseMemory(item.Module.Type));
            }
            catch (Exception ex)
            {
                _traceInfoBuffer.ForEach(msg => _logger.Error(msg));
                _logger.Error(ex);
                Modules.Clear();
            }
            finally
            {
                _traceInfoBuffer.Clear();
            }

            string validationResult;
            if (result == true)
            {
                validationResult = string.Format(infoTextTemplate, opValidation, item.LocalizedName, msgSuccess);
            }
            else if (result == false)
            {
                validationResult = string.Format(infoTextTemplate, opValidation, item.LocalizedName, msgFailed);
            }
            else
            {
                validationResult = msgCriticalValidationError;
            }

            InfoBlock!.Text = validationResult;
            WarningInfoBlock!.Text = string.Empty;
            SwitchCriticalInputsEnable(true);

            return Unit.Default;
        }

        /// <summary>
        /// Writing needs firmware and then user confirmation; declining shows the aborted status
        /// and returns before inputs are disabled.
        /// </summary>
        private async Task<Unit> WriteFirmware(ModuleItem item)
        {
            if (item.FirmwareState == FirmwareState.NO)
            {
                await _chooseFirmwareAlert.Handle(msgWriteNoFirmware);
                return Unit.Default;
            }

            bool willProceed = await _burnAlert.Handle(Unit.Default);
            if (!willProceed)
            {
                InfoBlock!.Text = string.Format(infoTextTemplate, opWriting, item.LocalizedName, msgAborted);
                return Unit.Default;
            }

            SwitchCriticalInputsEnable(false);
            // Starts true and turns false only if the write throws.
            bool result = true;
            WarningInfoBlock!.Text = msgShortWarningWrite;
            try
            {
                await Task.Run(() => _worker.WriteBaseMemory(item.Module.Type));
                // Rescans after a successful write so Modules and their firmware pairing reflect
                // the device again. Because ScanDevice blanks InfoBlock, the status line is set
                // after it.
                ScanDevice();
            }
            catch (Exception ex)
            {
                _traceInfoBuffer.ForEach(msg => _logger.Error(msg));
                _logger.Error(ex);
                result = false;
            }
            finally
            {
                _traceInfoBuffer.Clear();
            }

            InfoBlock!.Text = string.Format(infoTextTemplate, opWriting, item.LocalizedName, result ? msgSuccess : msgFailed);

            WarningInfoBlock!.Text = string.Empty;
            SwitchCriticalInputsEnable(true);

            return Unit.Default;
        }

        /// <summary>
        /// Rebuilds Modules from the worker and pairs each with the first loaded firmware whose
        /// compatibility check accepts it, or null when none matches or no firmwares are loaded.
        /// The scan indicator is shown only when no exception occurs; a missing device shows
        /// msgALCBNotFound, and any other error is only logged.
        /// </summary>
        private void ScanDevice()
        {
            InfoBlock!.Text = "";
            Modules.Clear();

            try
            {
                FillModules();
                foreach (var item in Modules)
                {
                    item.Firmware = _worker.Firmwares?.FirstOrDefault(f => f.CheckModuleCompatibility(item.Module));
                }
                ScanCompletedImg!.IsVisible = true;
            }
            catch (ZenlaliaDeviceNotFoundException)
            {
                InfoBlock.Text = msgALCBNotFound;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// A cancelled dialog returns null and leaves everything unchanged. After loading, the
        /// modules already listed are paired again, since a scan pairs only with firmware loaded at
        /// that time. On an error the exception is logged and IsFirmwareLoaded keeps its previous
        /// value.
        /// </summary>
        private async void LoadFirmware()
        {
            var file = await _firmwarePath.Handle(Unit.Default);
            if (file is null)
            {
                return;
            }

            try
            {
                _worker.LoadFirmwaresFromFile(file.Path.LocalPath);
                foreach (var item in Modules)
                {
                    item.Firmware = _worker.Firmwares?.FirstOrDefault(f => f.CheckModuleCompatibility(item.Module));
                }
                IsFirmwareLoaded = true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private void SwitchCriticalInputsEnable(bool isOn)
        {
            if (CriticalInputs != null)
            {
                foreach (var item in CriticalInputs)
                {
                    item.IsEnabled = isOn;
                }
            }
        }

        /// <summary>
        /// Maps each operation to its specific text for the operation-started message; an unlisted
        /// operation throws.
        /// </summary>
        private string MatchOperationString(Operation operation)
        {
            switch (operation)
            {
                case Operation.VALIDATE_BASE:
                    return opValidationBase;
                case Operation.VALIDATE_ETHERNETBOOT:
                    return opValidationEthernetBoot;
                case Operation.ERASE_BASE:
                    return opErasingBase;
                case Operation.ERASE_BOOTLOAD:
                    return opErasingBootload;
                case Operation.ERASE_ETHERNETBOOT:
                    return opErasingEthernetBoot;
                case Operation.WRITE_BASE:
                    return opWritingBase;
                case Operation.WRITE_BOOTLOAD:
                    return opWritingBootload;
                case Operation.WRITE_ETHERNETBOOT:
                    return opWritingEthernetBoot;
                default:
                    throw new NotImplementedException();
            }
        }

        private void FillModules()
        {
            // PC_USB is not a module and is never listed, so it cannot be picked for
            // validation or writing.
            this.Modules.AddRange(_worker.Modules.Where(m => m.Type != ModuleType.PC_USB)
                .Select(m => new ModuleItem(m)));
        }
    }
}
