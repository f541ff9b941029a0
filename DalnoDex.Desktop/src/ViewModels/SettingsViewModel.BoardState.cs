/*
 * Declares bindable state for the settings view model as private fields marked
 * [ObservableProperty], which the CommunityToolkit MVVM source generator turns into public
 * properties that raise change notifications. Code should assign the generated properties, not the
 * fields, or bound views will not refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DalnoDex.Desktop.ViewModels
{
    public partial class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// The generated property is named IsAutoTransferring: the underscore is dropped and the
        /// first letter capitalized. Assigning the value it already holds raises no notification.
        /// </summary>
        [ObservableProperty]
        private bool _isAutoTransferring;

        /// <summary>
        /// String fields start as "" rather than null, so bindings read empty text before anything
        /// is assigned.
        /// </summary>
        [ObservableProperty]
        private string _autoTransferButtonText = "";

        [ObservableProperty]
        private int _pageMsgCount;

        [ObservableProperty]
        private int _brightnessIndex;

        [ObservableProperty]
        private string _controllerTime = "";

        [ObservableProperty]
        private string _clockDisplayText = "";

        [ObservableProperty]
        private bool _isAscii;

        [ObservableProperty]
        private bool _useUtf16;

        [ObservableProperty]
        private string _language = "";

        [ObservableProperty]
        private string _fontFilePath = "";

        [ObservableProperty]
        private int _boardDebugIndex;

        [ObservableProperty]
        private int _boardBh1FuncIndex;

        [ObservableProperty]
        private int _boardBh1BaudIndex;

        [ObservableProperty]
        private int _boardJ2BaudIndex;

        [ObservableProperty]
        private int _boardJ3BaudIndex;

        [ObservableProperty]
        private int _boardJ4FuncIndex;

        [ObservableProperty]
        private string _boardRs485Address = "";

        [ObservableProperty]
        private string _colorModeStatusText = "";

        [ObservableProperty]
        private bool _isColorModeSupported;

        [ObservableProperty]
        private string _colorModeGateText = "";

        [ObservableProperty]
        private string _controllerFirmwareInfo = "";

        [ObservableProperty]
        private string _licenseStatusText = "";

        [ObservableProperty]
        private bool _isLicenseUnlicensed;

        [ObservableProperty]
        private string _firmwareFileInfo = "";

        [ObservableProperty]
        private string _firmwareFilePath = "";

        [ObservableProperty]
        private double _firmwareUploadProgress;

        [ObservableProperty]
        private bool _isFirmwareUploading;
    }
}
