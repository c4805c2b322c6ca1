using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using PTM2.Localizations;
using PTM2.Models;
using PTM2.Services;
using PTM2.Services.Collections;
using PTM2.Utils;
using PTM2.Views.Templates;

namespace PTM2.ViewModels
{
    /// <summary>
    /// Results of the active exercise: its stored executions as a table, and one recorded property
    /// at a time as a bar chart against the exercise's planned value for each execution's weekday.
    /// The executions are read once, on a pool thread, when the view model is built.
    /// </summary>
    public class ResultsViewModel : BaseViewModel
    {
        /// <summary>
        /// The execution properties that can be charted, as ExerciseDetailsViewModel writes them.
        /// </summary>
        private static readonly string[] ChartableProperties = ["repeats", "duration", "series", "weight"];

        private readonly UIServices _services;
        private readonly SQLiteDB _db;
        private readonly PTExercise _exercise;

        private bool _loading = true;
        private bool _disappeared;
        private List<string> _propertyKeys = [];
        private string? _selectedProperty;

        public ResultsViewModel(UIServices services, PTManager ptManager, SQLiteDB db)
        {
            _services = services;
            _db = db;
            _exercise = ptManager.User.ActiveExercise;

            Task.Run(Load);
        }

        public string PageTitle => AppResources.Results_Title;

        public bool Loading => _loading;
        public bool DataVisible => !_loading && Executions.Count > 0;
        public bool NoDataVisible => !_loading && Executions.Count == 0;

        /// <summary>
        /// The picker is offered only when there is more than one property to choose from; a
        /// single property is shown as a plain label instead.
        /// </summary>
        public bool PropertyPickerVisible => ExerciseProperties.Count > 1;
        public bool PropertyPickerNotVisible => !PropertyPickerVisible;

        /// <summary>
        /// Localized names of the properties recorded in at least one execution.
        /// </summary>
        public List<string> ExerciseProperties { get; private set; } = [];

        /// <summary>
        /// Oldest first.
        /// </summary>
        public List<ExecutionItem> Executions { get; private set; } = [];

        public BarChart.ChartData ChartValues { get; private set; } = new BarChart.ChartData();

        /// <summary>
        /// Selecting a property rebuilds the chart. The null the picker writes while its items
        /// are replaced is ignored.
        /// </summary>
        public string? SelectedProperty
        {
            get => _selectedProperty;
            set
            {
                if (value == null || !ExerciseProperties.Contains(value))
                    return;

                _selectedProperty = value;
                ChartValues = CreateChartData(_propertyKeys[ExerciseProperties.IndexOf(value)]);

                OnPropertyChanged("SelectedProperty");
                OnPropertyChanged("ChartValues");
                OnPropertyChanged("FirstDate");
                OnPropertyChanged("LastDate");
            }
        }

        /// <summary>
        /// Local dates of the first and last charted execution, or of the first and last execution
        /// when nothing is charted.
        /// </summary>
        public string FirstDate => ShownDates.Select(LocalDate).FirstOrDefault() ?? "";
        public string LastDate => ShownDates.Select(LocalDate).LastOrDefault() ?? "";

        private IEnumerable<DateTime> ShownDates => ChartValues.Values.Count > 0
            ? ChartValues.Values.Select(x => x.executedAt)
            : Executions.Select(x => TimeUtils.UnixTimeToDateTime(x.ExecutedAt));

        /// <summary>
        /// A load still running when the page leaves the screen is not shown.
        /// </summary>
        public void OnDisappearing()
        {
            _disappeared = true;
        }

        private void Load()
        {
            var executions = _db.GetExecutionsForExercise(_exercise.Id).OrderBy(x => x.ExecutedAt).ToList();
            var keys = ChartableProperties.Where(key => executions.Any(x => PropertyValue(x, key) > 0)).ToList();

            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_disappeared)
                    return;

                _propertyKeys = keys;
                Executions = executions;
                ExerciseProperties = keys.Select(key => _services.Localization.Get("Results_" + key)).ToList();
                _loading = false;

                foreach (var name in new[] { "Executions", "ExerciseProperties", "Loading", "DataVisible", "NoDataVisible",
                             "PropertyPickerVisible", "PropertyPickerNotVisible", "FirstDate", "LastDate" })
                {
                    OnPropertyChanged(name);
                }

                SelectedProperty = ExerciseProperties.FirstOrDefault();
            });
        }

        /// <summary>
        /// One bar per execution that recorded the property. Each target is the planned value for
        /// the execution's local weekday, 0 when the day has none. MaxValue is the highest target
        /// (the chart draws it at half height), or the highest value when no target is set.
        /// </summary>
        private BarChart.ChartData CreateChartData(string property)
        {
            var data = new BarChart.ChartData();

            foreach (var execution in Executions)
            {
                var value = PropertyValue(execution, property);
                if (value <= 0)
                    continue;

                var executedAt = TimeUtils.UnixTimeToDateTime(execution.ExecutedAt);
                data.Values.Add(new BarChart.ChartData.Value
                {
                    value = value,
                    target = Math.Max(0, PlannedValue(property, executedAt.ToLocalTime().DayOfWeek)),
                    executedAt = executedAt
                });
            }

            data.MaxValue = data.Values.Any(x => x.target > 0)
                ? data.Values.Max(x => x.target)
                : data.Values.Select(x => x.value).DefaultIfEmpty().Max();

            return data;
        }

        /// <summary>
        /// A linked exercise without the property takes it from the first linked exercise that has
        /// it, as the done popup does.
        /// </summary>
        private float PlannedValue(string property, DayOfWeek day)
        {
            var source = _exercise.LinkedExercises.Prepend(_exercise)
                .FirstOrDefault(x => PlannedParameter(x, property).Max() > -1) ?? _exercise;

            return PlannedParameter(source, property)[day];
        }

        private static ExerciseParameter PlannedParameter(PTExercise exercise, string property) => property switch
        {
            "repeats" => exercise.RepeatsPerDay,
            "duration" => exercise.TimeLimitsPerDay,
            "series" => exercise.SeriesPerDay,
            _ => exercise.WeightsPerDay
        };

        /// <summary>
        /// Weight is stored as text with its unit, e.g. "2.5kg"; the number is read with the
        /// invariant culture it was written with. A missing property gives 0.
        /// </summary>
        private static float PropertyValue(ExecutionItem execution, string property)
        {
            if (property != "weight")
                return execution.GetProperty<float>(property);

            var weight = execution.GetProperty<string>(property)?.Replace("kg", "").Replace("lb", "");
            return float.TryParse(weight, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : 0;
        }

        private static string LocalDate(DateTime utc) => utc.ToLocalTime().ToShortDateString();
    }
}
