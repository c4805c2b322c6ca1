using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;
using PTM2.Backends.PtmApi.Models;
using PTM2.Localizations;
using PTM2.Models;
using PTM2.Services;
using PTM2.Services.Collections;

namespace PTM2.ViewModels
{
    /// <summary>
    /// Backs the settings screen. Every change is saved at once; a change to the reminder settings
    /// also reschedules the reminders and refreshes the list of upcoming ones.
    /// </summary>
    public class SettingsViewModel : BaseViewModel
    {
        private readonly UIServices _services;
        private readonly ReminderScheduler _reminders;
        private readonly BackendServices _backends;
        private Layout? _remindersLayout;

        public SettingsViewModel(UIServices services, ReminderScheduler reminders, BackendServices backends)
        {
            _services = services;
            _reminders = reminders;
            _backends = backends;
        }

        private Settings Current => _services.Settings.Current;

        public List<string> AvailableLanguages => LanguageList.AvailableCultureNativeNames;

        public string CurrentLanguage
        {
            // With no saved language, the current locale's name is shown.
            get => LanguageList.GetNativeName(Current.Language ?? _services.Localization.CurrentLocale.Name);
            set
            {
                if (value == null)
                    return;

                // Only saved here; the picker's SelectedIndexChanged then calls OnLanguageChange,
                // which applies it.
                Current.Language = LanguageList.GetCultureName(value);
                _services.Settings.Save();
                // The account's language on the server replaces the saved one at each login, so
                // it is sent there too.
                _ = _backends.PtmApi.UpdateUserInfo(new UserData { Language = Current.Language });
                OnPropertyChanged("CurrentLanguage");
            }
        }

        public bool UseExerciseVideos
        {
            get => Current.UseExerciseVideos;
            set
            {
                Current.UseExerciseVideos = value;
                _services.Settings.Save();
                OnPropertyChanged("UseExerciseVideos");
            }
        }

        public bool UseLocalReminders
        {
            get => Current.UseLocalReminders;
            set
            {
                Current.UseLocalReminders = value;
                SaveAndReschedule("UseLocalReminders");
            }
        }

        public TimeSpan NotifyOnceTime
        {
            get => Current.NotifyOnceTime;
            set
            {
                Current.NotifyOnceTime = value;
                SaveAndReschedule("NotifyOnceTime");
            }
        }

        public TimeSpan NotifyBetweenStartTime
        {
            get => Current.NotifyBetweenStartTime;
            set
            {
                // The scheduler refuses a window that ends at or before its start: such a value is
                // not kept, and the picker shows the previous one again.
                if (value >= Current.NotifyBetweenEndTime)
                {
                    OnPropertyChanged("NotifyBetweenStartTime");
                    return;
                }
                Current.NotifyBetweenStartTime = value;
                SaveAndReschedule("NotifyBetweenStartTime");
            }
        }

        public TimeSpan NotifyBetweenEndTime
        {
            get => Current.NotifyBetweenEndTime;
            set
            {
                if (value <= Current.NotifyBetweenStartTime)
                {
                    OnPropertyChanged("NotifyBetweenEndTime");
                    return;
                }
                Current.NotifyBetweenEndTime = value;
                SaveAndReschedule("NotifyBetweenEndTime");
            }
        }

        /// <summary>
        /// The date up to which reminders run: the latest end of a program that has not ended.
        /// Empty when there is none.
        /// </summary>
        public string LastReminder => _reminders.LastReminder?.ToShortDateString() ?? "";

        /// <summary>
        /// The layout the view shows the upcoming reminders in; it is filled when handed over.
        /// </summary>
        public Layout? RemindersLayout
        {
            get => _remindersLayout;
            set
            {
                _remindersLayout = value;
                FillReminders();
            }
        }

        public void OnLanguageChange()
        {
            // This may be null when no language was saved. ChangeLanguage ignores it then.
            _services.Localization.ChangeLanguage(Current.Language);
            OnPropertyChanged("LastReminder");
            FillReminders();
        }

        private void SaveAndReschedule(string propertyName)
        {
            _services.Settings.Save();
            _reminders.UpdateReminders();

            OnPropertyChanged(propertyName);
            OnPropertyChanged("LastReminder");
            FillReminders();
        }

        /// <summary>
        /// One entry per day of the coming week with reminders, as the scheduler counted them: a
        /// single reminder at the once-a-day time, several spread evenly over the notify-between
        /// window. Shows the no-reminders text when reminders are off or none are due.
        /// </summary>
        private void FillReminders()
        {
            if (_remindersLayout == null)
                return;

            _remindersLayout.Children.Clear();
            var culture = _services.Localization.CurrentLocale;

            for (var i = 0; i < 7 && Current.UseLocalReminders && _reminders.WeekdayReminderCount != null; i++)
            {
                var day = DateTime.Today.AddDays(i);
                var count = _reminders.WeekdayReminderCount[day.DayOfWeek];
                if (count <= 0)
                    continue;

                var times = count == 1
                    ? [Current.NotifyOnceTime]
                    : Enumerable.Range(0, count).Select(n =>
                        Current.NotifyBetweenStartTime + (Current.NotifyBetweenEndTime - Current.NotifyBetweenStartTime) / (count - 1) * n);

                AddReminderLabel(day.ToString("ddd", culture) + "\n" +
                    string.Join("\n", times.Select(time => (day + time).ToString("t", culture))));
            }

            if (_remindersLayout.Children.Count == 0)
                AddReminderLabel(AppResources.SettingsView_Text_NoReminders);
        }

        private void AddReminderLabel(string text)
        {
            var label = new Label { Text = text, HorizontalTextAlignment = TextAlignment.Center };
            label.SetDynamicResource(Label.TextColorProperty, "PrimaryTextColor");
            _remindersLayout!.Children.Add(label);
        }
    }
}
