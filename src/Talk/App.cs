using System;
using Xamarin.Forms;
using TALK;
namespace TALK
{
    public partial class App : Xamarin.Forms.Application
    {
        profileViewModel _ProfileVM;
		public App()
		{
			InitializeComponent();

            // Runs after InitializeComponent, which loads the application resources; the cast
            // fails if the "ProfileVM" entry is not a profileViewModel, and the view model itself
            // is shared with other code reading that resource.
            _ProfileVM = (profileViewModel)Xamarin.Forms.Application.Current.Resources["ProfileVM"];
			MainPage = new MainPage();
		}

		protected override void OnStart()
		{
            // A null or empty stored pseudo counts as no saved profile, so myProfile keeps its
            // current values.
            if (!String.IsNullOrEmpty(Helpers.Settings.pseudo))
            {
                _ProfileVM.myProfile.pseudo = Helpers.Settings.pseudo;
                _ProfileVM.myProfile.age = Helpers.Settings.age;
                _ProfileVM.myProfile.secure = Helpers.Settings.secure;
                _ProfileVM.myProfile.id = Helpers.Settings.id;
                _ProfileVM.myProfile.country = Helpers.Settings.country;
                _ProfileVM.myProfile.desc = Helpers.Settings.desc;
                _ProfileVM.myProfile.picture = Helpers.Settings.picture;
                _ProfileVM.myProfile.sexe = Helpers.Settings.sex;
            }
		}

		protected override void OnSleep()
		{
		}

		protected override void OnResume()
		{
			// Repeats the copy from OnStart so myProfile matches the stored settings again when
			// the app comes back from sleep.
			if (!String.IsNullOrEmpty(Helpers.Settings.pseudo))
			{
				_ProfileVM.myProfile.pseudo = Helpers.Settings.pseudo;
				_ProfileVM.myProfile.age = Helpers.Settings.age;
				_ProfileVM.myProfile.secure = Helpers.Settings.secure;
				_ProfileVM.myProfile.id = Helpers.Settings.id;
				_ProfileVM.myProfile.country = Helpers.Settings.country;
				_ProfileVM.myProfile.desc = Helpers.Settings.desc;
				_ProfileVM.myProfile.picture = Helpers.Settings.picture;
				_ProfileVM.myProfile.sexe = Helpers.Settings.sex;
			}
		}
	}
}
