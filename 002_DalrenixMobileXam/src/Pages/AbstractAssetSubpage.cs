using Dalrenix.Contract.Xam.Mobile;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dalrenix.Mobile.Xam.Pages
{
	public abstract class AbstractAssetSubpage : SafeInsetPage
	{
		public static readonly BindableProperty HasValueNeededProperty =
			BindableProperty.Create(nameof(HasValueNeeded),
				typeof(bool),
				typeof(AbstractAssetSubpage),
				defaultValue: false,
				defaultBindingMode: BindingMode.OneWay);

		public abstract bool IsDirty { get; protected set; }

		public virtual MobileAsset Asset { get; set; }

		public bool HasValueNeeded
		{
			get => (bool)GetValue(HasValueNeededProperty);
			set => SetValue(HasValueNeededProperty, value);
		}

		public virtual void RefreshIfNecessary()
		{
		}
	}
}
