/*
 * Drives the landing page, where the user picks a language and a region, accepts the terms and
 * starts login. The two pickers are ContentPages built once in the constructor. Each holds a
 * CollectionView whose selection is bound to CurrentLanguage or CurrentRegion. Choosing an item
 * saves the setting and pops the picker; for the region it also sets the account's API region.
 * Login needs TermsAccepted, which the EULA page's callbacks set, and it leads to BankID for a
 * Swedish region and to the regular login page otherwise.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using PTM2.Localizations;
using PTM2.Models;
using PTM2.Services;
using PTM2.Services.Collections;
using PTM2.Views;
using PTM2.Views.AccountCreation;

namespace PTM2.ViewModels
{
    public class LandingViewModel : BaseViewModel
    {
        public LandingViewModel(UIServices services, AccountManager account)
        {
            _services = services;
            _account = account;

            TermsTextPressed = new Command(async () => await OnTermsTextPressed());
            LoginPressed = new Command(OnLoginPressed);
            ShowLanguageListPressed = new Command(async () => await OnShowLanguageList());
            ShowCountryListPressed = new Command(async () => await OnShowCountryList());

            // One template serves both pickers. Each row is the item string in a padded label
            // above a separator one unit high. The colors come from dynamic resources, so they
            // follow resource changes.
            var itemTemplate = new DataTemplate(() =>
            {
                var grid = new Grid
                {
                    RowDefinitions =
                        {
                            new RowDefinition {Height = GridLength.Auto},
                            new RowDefinition{Height =new GridLength(1)}
                        }
                };

                var label = new Label
                {
                    Padding = new Thickness(12),
                    VerticalOptions = LayoutOptions.Center
                };
                label.SetBinding(Label.TextProperty, ".");
                label.SetDynamicResource(Label.TextColorProperty, "PrimaryTextColor");
                var boxView = new BoxView();
                boxView.SetDynamicResource(BoxView.ColorProperty, "PopupShadowColor");

                grid.Children.Add(label);
                grid.Add(boxView, 0, 1);

                return grid;
            });

            var languageLV = new CollectionView
            {
                BindingContext = this,
                ItemsSource = AvailableLanguages,
                ItemTemplate = itemTemplate,
                SelectionMode = SelectionMode.Single
            };
            // The SelectedItem binding sends a tapped language name into the CurrentLanguage
            // setter.
            languageLV.SetBinding(SelectableItemsView.SelectedItemProperty, "CurrentLanguage");
            languageLV.SelectedItem = null;
            // After each pick, the handler sets SelectedItem back to null. That null reaches the
            // bound setter, which ignores it.
            languageLV.SelectionChanged += OnListItemSelected;

            _languageListPage = new ContentPage
            {
                Title = AppResources.LandingView_Label_SelectLanguage,
                Content = languageLV
            };

            var regionLv = new CollectionView
            {
                BindingContext = this,
                ItemsSource = RegionList,
                ItemTemplate = itemTemplate,
                SelectionMode = SelectionMode.Single
            };
            regionLv.SetBinding(SelectableItemsView.SelectedItemProperty, "CurrentRegion");
            regionLv.SelectedItem = null;
            regionLv.SelectionChanged += OnListItemSelected;

            _countryListPage = new ContentPage
            {
                Title = AppResources.LandingView_Label_SelectRegion,
                Content = regionLv
            };

            // Make sure the proper language strings are loaded
            OnLanguageChange();

            // Use the default country until the user has set one
            if (_services.Settings.Current.Country == null)
            {
                // Setting CurrentRegion here runs the full setter, so the country is saved and the
                // account's API region is set on every construction. The picker page is not on the
                // stack yet, so nothing is popped.
                CurrentRegion = CountryList.DefaultCountry.Name;
            }
            else
            {
                CurrentRegion = CountryList.GetRegionName(_services.Settings.Current.Country);
            }
        }

        public bool TermsAccepted { get; set; }
        public System.Collections.Generic.List<string> RegionList => CountryList.CountryListNames;

        /// <summary>
        /// The getter maps the saved country through GetRegionInfo to the display name used in
        /// RegionList. The setter maps a display name back to a country code.
        /// </summary>
        public string CurrentRegion
        {
            get => CountryList.GetRegionListName(CountryList.GetRegionInfo(_services.Settings.Current.Country));
            set
            {
                //When a item is selected, but we haven't moved on to the next view
                if (value == null)
                    return;

                // OnHideCountryList pops only when the picker is on the navigation stack. Its task
                // is not awaited here.
                OnHideCountryList();

                // Only the code US selects ApiRegion.Usa; every other country gets ApiRegion.Row.
                var country = CountryList.GetRegionName(value);
                _services.Settings.Current.Country = country;
                _services.Settings.Save();

                // Some region/countries might use different ApiRegions
                _account.Current.AccountRegion = country == "US" ? ApiRegion.Usa : ApiRegion.Row;

                OnPropertyChanged("CurrentRegion");
            }
        }

        public System.Collections.Generic.List<string> AvailableLanguages => LanguageList.AvailableCultureNativeNames;

        public string CurrentLanguage
        {
            // When no language is saved, the getter falls back to the name of the localization
            // service's current locale.
            get => LanguageList.GetNativeName(_services.Settings.Current.Language ?? _services.Localization.CurrentLocale.Name);
            set
            {
                // When a item is selected, but we haven't moved on to the next view
                if (value == null) 
                    return;
                
                OnHideLanguageList();

                // The native display name is mapped back to a culture name, which is saved and
                // then applied through OnLanguageChange.
                var language = LanguageList.GetCultureName(value);
                _services.Settings.Current.Language = language;
                _services.Settings.Save();

                OnLanguageChange();

                OnPropertyChanged("CurrentLanguage");
            }
        }

        public ICommand TermsTextPressed { get; private set; }
        public ICommand LoginPressed {get; private set;}
        public ICommand ShowLanguageListPressed { get; private set; }
        public ICommand ShowCountryListPressed { get; private set; }

        /// <summary>
        /// EulaView receives the current acceptance state and the two callbacks, and each callback
        /// pops the page and updates TermsAccepted.
        /// </summary>
        private async Task OnTermsTextPressed()
        {
            await _services.Navigation.PushPage(new EulaView(Interactive: true, TermsAccepted, OnEulaAccepted, OnEulaDeclined), true);
        }

        private void OnEulaAccepted()
        {
            TermsAccepted = true;
            //Hide the Eula view -> back to landing view
            _services.Navigation.PopPage(true);

            // Just to update the button
            OnPropertyChanged("TermsAccepted");
        }

        private void OnEulaDeclined()
        {
            TermsAccepted = false;
            //Hide the Eula view -> back to landing view
            _services.Navigation.PopPage(true);

            // Just to update the button
            OnPropertyChanged("TermsAccepted");
        }

        /// <summary>
        /// Declared async void because it runs as a Command action. The terms check comes before
        /// any navigation.
        /// </summary>
        private async void OnLoginPressed()
        {
            if (TermsAccepted == false) // If terms not accepted
            {
                // Show error message
                await UIServices.DisplayAlert("", AppResources.LandingView_Popup_Terms_Message, AppResources.LandingView_Popup_Terms_Ok);
                return;
            }

            if (CountryList.GetRegionInfo(CurrentRegion)?.TwoLetterISORegionName == "SE") // Only sweden have bankid login
            {
                await _services.Navigation.PushPage<BankIdView>(true);
            }
            else
            {
                await _services.Navigation.PushPage<LoginView>(true);
            }
        }

        /// <summary>
        /// Passes the saved language to the localization service. When none is saved, null is
        /// passed through unchanged.
        /// </summary>
        public void OnLanguageChange()
        {
            var language = _services.Settings.Current.Language;
            _services.Localization.ChangeLanguage(language);
        }

        public async Task OnShowCountryList()
        {
            await _services.Navigation.PushPage(_countryListPage, true);
        }

        /// <summary>
        /// NavigationService.Navigation is static and may be null. Popping only when this picker is
        /// on the stack means the constructor's initial region set leaves the landing page in
        /// place.
        /// </summary>
        public async Task OnHideCountryList()
        {
            var navigation = NavigationService.Navigation;
            if (navigation == null)
            {
                return;
            }
            if (navigation.NavigationStack.Contains(_countryListPage))
            {
                await _services.Navigation.PopPage(true);
            }
        }

        public async Task OnShowLanguageList()
        {
            await _services.Navigation.PushPage(_languageListPage, true);
        }

        /// <summary>
        /// Uses the same guard as OnHideCountryList, applied to the language picker.
        /// </summary>
        public async Task OnHideLanguageList()
        {
            var navigation = NavigationService.Navigation;
            if (navigation == null)
            {
                return;
            }
            if (navigation.NavigationStack.Contains(_languageListPage))
            {
                await _services.Navigation.PopPage(true);
            }
        }

        /// <summary>
        /// Acts only while the static _firstAppearance flag is set. The flag is cleared only when
        /// RememberBankIdLogin is false, and then, for a Swedish region, BankIdView is pushed
        /// without animation on the main thread. Because the flag is shared by every instance, this
        /// automatic push happens at most once per process.
        /// </summary>
        public void OnAppearing()
        {
            if (_firstAppearance == false)
                return;
            if (!_services.Settings.Current.RememberBankIdLogin)
            {
                _firstAppearance = false;
                if (CountryList.GetRegionInfo(CurrentRegion)?.TwoLetterISORegionName == "SE")
                {
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        await _services.Navigation.PushPage<BankIdView>(false, null);
                    });
                }
            }
        }
        /// <summary>
        /// Empty: a back press triggers no action from this view model.
        /// </summary>
        public void OnBackButtonPressed()
        {
        }

        /// <summary>
        /// Shared by both pickers. Clearing SelectedItem leaves no row highlighted and sends null
        /// to the bound setter, which returns early.
        /// </summary>
        private void OnListItemSelected(object sender, SelectionChangedEventArgs args)
        {
            var collectionView = sender as CollectionView;
            if (collectionView != null) collectionView.SelectedItem = null;
        }

        /// <summary>
        /// Built once in the constructor and pushed again each time its picker is shown.
        /// </summary>
        private readonly Page _languageListPage;
        private readonly Page _countryListPage;
        private readonly UIServices _services;
        private readonly AccountManager _account;
        private static bool _firstAppearance = true;
    }
}
