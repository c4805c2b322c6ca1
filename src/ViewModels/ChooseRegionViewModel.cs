/*
 * Lets a new user pick a data region and then submits the signup. Region taps write straight into
 * AccountManager.Current and raise change notifications for every property derived from the
 * region, so map visibility, label and border styles and the data-location text update together.
 * Next points the API at the chosen region and calls Signup with the email and password already on
 * the current account and the UI's two-letter language code. On an OK response it makes the login
 * page the base and pushes account confirmation on top. Controls are disabled during the call and
 * re-enabled only on failure, and styles are built in code from application resources on every
 * read.
 */
using PTM2.Localizations;
using PTM2.Models;
using PTM2.Services;
using PTM2.Services.Collections;
using PTM2.Views;
using PTM2.Views.AccountCreation;
using System.Windows.Input;
using Command = Microsoft.Maui.Controls.Command;
using Border = Microsoft.Maui.Controls.Border;
using Label = Microsoft.Maui.Controls.Label;
using Style = Microsoft.Maui.Controls.Style;

namespace PTM2.ViewModels
{
    public class ChooseRegionViewModel : BaseViewModel
    {
        private readonly AccountManager _account;
        private readonly UIServices _services;
        private readonly BackendServices _backends;

        public ChooseRegionViewModel(AccountManager accountManager, UIServices services, BackendServices backends)
        {
            _account = accountManager;
            _services = services;
            _backends = backends;

            UsaPressed = new Command(OnUsaPressed);
            RowPressed = new Command(OnRowPressed);
            NextButtonPressed = new Command(OnNextButtonPressed);
        }

        #region Properties and commands

        public ICommand UsaPressed { get; private set; }
        public ICommand RowPressed { get; private set; }
        public ICommand NextButtonPressed { get; private set; }

        /// <summary>
        /// These region properties have no backing fields and read the region on each access, so
        /// the view updates only when OnRegionChanged raises their names.
        /// </summary>
        public bool UsaMapVisible => _account.Current.AccountRegion == ApiRegion.Usa;
        public bool RowMapVisible => _account.Current.AccountRegion == ApiRegion.Row;

        public Style UsaLabelStyle => (_account.Current.AccountRegion == ApiRegion.Usa) ? SelectedRegionLabelStyle : UnselectedRegionLabelStyle;
        public Style RowLabelStyle => (_account.Current.AccountRegion == ApiRegion.Row) ? SelectedRegionLabelStyle : UnselectedRegionLabelStyle;

        public Style UsaFrameStyle => (_account.Current.AccountRegion == ApiRegion.Usa) ? SelectedRegionFrameStyle : UnselectedRegionFrameStyle;
        public Style RowFrameStyle => (_account.Current.AccountRegion == ApiRegion.Row) ? SelectedRegionFrameStyle : UnselectedRegionFrameStyle;

        public string DataStorageLocation
        {
            get
            {
                // Row maps to the EU location text; any region other than Row or Usa gives an
                // empty string.
                return _account.Current.AccountRegion switch
                {
                    ApiRegion.Row => AppResources.ChooseRegionView_Label_DataLocationEu,
                    ApiRegion.Usa => AppResources.ChooseRegionView_Label_DataLocationUsa,
                    _ => "",
                };
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Must name every region-dependent property; one left out would keep showing the previous
        /// region's value.
        /// </summary>
        private void OnRegionChanged()
        {
            OnPropertyChanged(nameof(UsaLabelStyle));
            OnPropertyChanged(nameof(RowLabelStyle));
            OnPropertyChanged(nameof(UsaFrameStyle));
            OnPropertyChanged(nameof(RowFrameStyle));
            OnPropertyChanged(nameof(UsaMapVisible));
            OnPropertyChanged(nameof(RowMapVisible));
            OnPropertyChanged(nameof(DataStorageLocation));
        }

        private void OnUsaPressed()
        {
            // The guard skips the notifications when the already selected region is tapped again.
            if (_account.Current.AccountRegion != ApiRegion.Usa)
            {
                _account.Current.AccountRegion = ApiRegion.Usa;
                OnRegionChanged();
            }
        }

        private void OnRowPressed()
        {
            if (_account.Current.AccountRegion != ApiRegion.Row)
            {
                _account.Current.AccountRegion = ApiRegion.Row;
                OnRegionChanged();
            }
        }

        #endregion

        #region Controls

        private bool controlsEnabled = true;
        /// <summary>
        /// ControlsEnabled and IsLoading are two views of one flag, so both are raised together and
        /// only on a real change.
        /// </summary>
        public bool ControlsEnabled
        {
            get => controlsEnabled;
            set
            {
                if (controlsEnabled != value)
                {
                    controlsEnabled = value;
                    OnPropertyChanged(nameof(ControlsEnabled));
                    OnPropertyChanged(nameof(IsLoading));
                }
            }
        }

        public bool IsLoading => !controlsEnabled;

        #endregion

        private async void OnNextButtonPressed()
        {
            // Set before the first await, so the view shows loading before the request goes out.
            ControlsEnabled = false;

            // The API region must be set before Signup so the request reaches the chosen region's
            // backend.
            _backends.PtmApi.CurrentRegion = _account.Current.AccountRegion;

            var result = await _backends.PtmApi.Signup(_account.Current.Email, _account.Current.Password, _services.Localization.CurrentLocale.TwoLetterISOLanguageName);

            // The null-conditional check sends both a null result and any non-OK status to the
            // error branch.
            if (result?.StatusCode == System.Net.HttpStatusCode.OK)
            {
                // Pop login and confirm with login as base
                _services.Navigation.SetPage<LoginView>();
                // On success ControlsEnabled is not restored, because this page is replaced by the
                // navigation above.
                await _services.Navigation.PushPage<ConfirmAccountView>();
            }
            else
            {
                // The response body is appended to the localized message; a null result appends an
                // empty string.
                var content = result != null ? await result.Content.ReadAsStringAsync() : "";
                await UIServices.DisplayAlert(AppResources.ChooseRegionView_Popup_Title, AppResources.ChooseRegionView_Popup_Message + content, AppResources.ChooseRegionView_Popup_Button);
                ControlsEnabled = true;
            }
        }

        #region Styles

        /// <summary>
        /// Each style property returns a new Style on every read, built from Application.Current
        /// resources as they are at that moment.
        /// </summary>
        Style UnselectedRegionLabelStyle => new Style(typeof(Label))
        {
            Setters =
            {
                new Setter(){Property = Label.TextColorProperty, Value = Microsoft.Maui.Controls.Application.Current?.Resources["PrimaryTextColor"]},
                new Setter(){Property = Label.FontFamilyProperty, Value = Microsoft.Maui.Controls.Application.Current?.Resources["Roboto-Light"]},
            }
        };

        Style SelectedRegionLabelStyle => new Style(typeof(Label))
        {
            Setters =
            {
                new Setter(){Property = Label.TextColorProperty, Value = Microsoft.Maui.Controls.Application.Current?.Resources["TertiaryTextColor"]},
                new Setter(){Property = Label.FontFamilyProperty, Value = Microsoft.Maui.Controls.Application.Current?.Resources["Roboto-Bold"]},
            }
        };

        /// <summary>
        /// Shared base for both frame styles: corners rounded with radius 4 and padding 3. It is
        /// static because it uses no instance state.
        /// </summary>
        private static Style BaseFrameStyle => new Style(typeof(Border))
        {
            Setters =
            {
                new Setter(){Property = Border.StrokeShapeProperty, Value= new Microsoft.Maui.Controls.Shapes.RoundRectangle(){ CornerRadius = new Microsoft.Maui.CornerRadius(4)}},
                new Setter(){Property = Border.PaddingProperty, Value= 3},
            }
        };

        /// <summary>
        /// Selected frames get stroke thickness 3 in AccentColor; unselected frames get thickness 2
        /// in SecondaryColor.
        /// </summary>
        Style SelectedRegionFrameStyle => new Style(typeof(Border))
        {
            BasedOn = BaseFrameStyle,
            Setters =
            {
                new Setter(){Property = Border.StrokeThicknessProperty, Value= 3},
                new Setter(){Property = Border.StrokeProperty, Value= GetResource<Microsoft.Maui.Graphics.Color>("AccentColor")},
            }
        };

        Style UnselectedRegionFrameStyle => new Style(typeof(Border))
        {
            BasedOn = BaseFrameStyle,
            Setters =
            {
                new Setter(){Property = Border.StrokeThicknessProperty, Value= 2},
                new Setter(){Property = Border.StrokeProperty, Value= GetResource<Microsoft.Maui.Graphics.Color>("SecondaryColor")},
            }
        };

        /// <summary>
        /// Returns default, null for Color, when no Application is running, the key is missing or
        /// the value is not a T, instead of throwing.
        /// </summary>
        private static T? GetResource<T>(string name)
        {
            if (Microsoft.Maui.Controls.Application.Current is null)
                return default;

            if (Microsoft.Maui.Controls.Application.Current.Resources.TryGetValue(name, out var value) && value is T resource)
            {
                return resource;
            }
            return default;
        }
        #endregion
    }
}
