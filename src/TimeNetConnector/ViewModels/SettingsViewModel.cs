/*
 * Edits three integer settings stored as registry DWORDs: the finish and intermediate standing
 * times and a line count. Each getter reads its value and, when it is missing or above its limit,
 * writes a fallback back and returns it, so reading also repairs the registry. CheckRegistryValues
 * runs all three getters only for that side effect. Saving writes the three properties, notifies,
 * and switches from the settings view to home.
 */
using System.Windows.Input;
using TimeNetConnector.Util;

namespace TimeNetConnector.ViewModels
{
    public class SettingsViewModel : BaseViewModel
    {
        public ICommand SaveSettings { get; set; }

        public int FinishDragTime { get; set; }
        public int IntermediateDragTime { get; set; }
        public int LineCount { get; set; }

        private const string _GAZ_STANDING_TIME_FINISH_REGISTRY_VALUE = "GAZ_STANDING_FINISH";
        private const int _GAZ_STANDING_TIME_FINISH_DEFAULT_VALUE = 5;
        private const string _GAZ_STANDING_TIME_INTERMEDIATE_REGISTRY_VALUE = "GAZ_STANDING_INTERMEDIATE";
        private const int _GAZ_STANDING_TIME_INTERMEDIATE_DEFAULT_VALUE = 2;
        /// <summary>
        /// Shared upper bound for both standing times; a value above it falls back to that
        /// setting's default (5 or 2), not to 20.
        /// </summary>
        private const int _MAX_STANDING_TIME = 20;
        private const string _GAZ_LINE_COUNT_REGISTRY_VALUE = "GAZ_LINE_COUNT";
        /// <summary>
        /// For the line count the fallback is this maximum itself.
        /// </summary>
        private const int _MAX_GAZ_LINE_COUNT = 10;
        private INotificationHandler _nh;

        public SettingsViewModel(INotificationHandler nh)
        {
            _nh = nh;
            FinishDragTime = GetStandingTimeFinish();
            IntermediateDragTime = GetStandingTimeIntermediate();
            LineCount = GetGAZLineCount();
            SaveSettings = new BaseCommand(SaveSettingsCommand);
        }

        /// <summary>
        /// No range check is made here. Out-of-range values are stored as entered and replaced the
        /// next time a getter reads them.
        /// </summary>
        private void SaveSettingsCommand(object obj)
        {
            RegistryHelper.SaveRegistryValueDword(RegistryHelper._REGISTRY_KEY, _GAZ_STANDING_TIME_FINISH_REGISTRY_VALUE, FinishDragTime);
            RegistryHelper.SaveRegistryValueDword(RegistryHelper._REGISTRY_KEY, _GAZ_STANDING_TIME_INTERMEDIATE_REGISTRY_VALUE, IntermediateDragTime);
            RegistryHelper.SaveRegistryValueDword(RegistryHelper._REGISTRY_KEY, _GAZ_LINE_COUNT_REGISTRY_VALUE, LineCount);
            _nh.Notify("Settings saved successfully.");
            OnViewSwitchRequested(View.SETTINGS, View.HOME, null, null);
        }

        public static void CheckRegistryValues()
        {
            GetStandingTimeFinish();
            GetStandingTimeIntermediate();
            GetGAZLineCount();
        }

        /// <summary>
        /// For example, stored 15 or no value gives 10, which is written back and returned. Only
        /// the upper bound is checked, so zero or negative values are returned unchanged.
        /// </summary>
        public static int GetGAZLineCount()
        {
            int? value = RegistryHelper.LoadRegistryValueDword(RegistryHelper._REGISTRY_KEY, _GAZ_LINE_COUNT_REGISTRY_VALUE);
            if (value == null || value > _MAX_GAZ_LINE_COUNT)
            {
                value = _MAX_GAZ_LINE_COUNT;
                RegistryHelper.SaveRegistryValueDword(RegistryHelper._REGISTRY_KEY, _GAZ_LINE_COUNT_REGISTRY_VALUE, _MAX_GAZ_LINE_COUNT);
            }
            return value.Value;
        }

        public static int GetStandingTimeFinish()
        {
            return GetStandingTime(_GAZ_STANDING_TIME_FINISH_REGISTRY_VALUE, _GAZ_STANDING_TIME_FINISH_DEFAULT_VALUE);
        }

        public static int GetStandingTimeIntermediate()
        {
            return GetStandingTime(_GAZ_STANDING_TIME_INTERMEDIATE_REGISTRY_VALUE, _GAZ_STANDING_TIME_INTERMEDIATE_DEFAULT_VALUE);
        }

        /// <summary>
        /// For example, a finish value of 25 exceeds 20, so 5 is written and returned; a stored 12
        /// is returned as is.
        /// </summary>
        private static int GetStandingTime(string registryValue, int defaultValue)
        {
            int? value = RegistryHelper.LoadRegistryValueDword(RegistryHelper._REGISTRY_KEY, registryValue);
            if (value == null || value > _MAX_STANDING_TIME)
            {
                value = defaultValue;
                RegistryHelper.SaveRegistryValueDword(RegistryHelper._REGISTRY_KEY, registryValue, defaultValue);
            }
            return value.Value;
        }
    }
}
