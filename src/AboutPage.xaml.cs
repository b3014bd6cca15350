/*
 * Shows the about screen, binding it to a small view model that counts button clicks. It also
 * sends the hardware back button to a fresh main detail page instead of popping navigation.
 */
using System.ComponentModel;
using System.Windows.Input;

using Xamarin.Forms;

namespace CurtainController
{
    public partial class AboutPage : ContentPage
    {
        public AboutPage()
        {
            InitializeComponent();

            BindingContext = new AboutPageViewModel();

        }

        /// <summary>
        /// Rebuilds the root menu's detail as a new navigation stack rooted at the main detail
        /// page. Returning true tells Xamarin.Forms the press was handled, so the default back
        /// navigation does not run.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Page pg = new MasterMenuDetail();
            pg.Title = "Curtain Controller";
            // The cast relies on the application's main page being the menu page, which App sets
            // when it is constructed.
            MasterMenu root = (MasterMenu)Application.Current.MainPage;
            MasterMenu.NavPage = new NavigationPage(pg);
            root.Detail = MasterMenu.NavPage;

            return true;
        }


    }

    class AboutPageViewModel : INotifyPropertyChanged
    {
        int count = 0;
        string countDisplay = "You clicked 0 times.";
        public string CountDisplay
        {
            get { return countDisplay; }
            set { countDisplay = value; OnPropertyChanged("CountDisplay"); }
        }
        public ICommand IncreaseCountCommand { get; }

        public AboutPageViewModel()
        {
            IncreaseCountCommand = new Command(IncreaseCount);
        }

        void IncreaseCount()
        {
            // The pre-increment makes the first click show 1, not 0.
            CountDisplay = string.Format("You clicked {0} times", ++count);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills the name only when the caller omits it; the CountDisplay setter
        /// passes its name explicitly.
        /// </summary>
        void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            var changed = PropertyChanged;
            if (changed == null)
                return;

            changed.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

   
}
