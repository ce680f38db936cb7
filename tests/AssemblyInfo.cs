// The app keeps Xamarin.Forms' global state (Application.Current, DependencyService, the device
// stand-in), so test classes run one after another.
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
