/*
 * Shows one asset as a tabbed page with five subpages, each built with a back-reference to this
 * page. Switching tabs records the selected subpage and asks it to refresh if needed. Setting
 * Asset reloads the asset from the database by its id and hands it to every tab. The page counts
 * as dirty when any tab is dirty, and never while no asset is set.
 */
using Dalrenix.Mobile.Xam.Utilities;
using Xamarin.Forms;
using Dalrenix.Contract.Xam.Mobile;
using Dalrenix.Mobile.Xam.Services;
using Dalrenix.Contract.Xam;
using Xamarin.Forms.Xaml;

namespace Dalrenix.Mobile.Xam.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AssetPage : TabbedPage, IAssetPage, ICurrentAssetTabChecker
    {
        private AbstractAssetSubpage _currentAssetPage;

        public AssetPage() : this(null) { }

        public AssetPage(MobileAsset asset = null)
        {
            CurrentPageChanged += delegate
            {
                // The `as` cast gives null for a child that is not an AbstractAssetSubpage, and
                // RefreshIfNecessary then does nothing.
                CurrentAssetPage = CurrentPage as AbstractAssetSubpage;
                RefreshIfNecessary();
            };
            Title = "Dalrenix";

            // The constructor stores the asset as given, skipping the database reload and the
            // hand-off to tabs that the Asset setter does.
            _asset = asset;

            _measurementsPage = new MeasurementsPage(this);
            _formsPage = new FormsPage(this);
            _notesPage = new NotesPage(this);
            _attachmentsPage = new AttachmentsPage(this);
            _propertiesPage = new PropertiesPage(this);

            // The order of these adds sets the order of the tabs.
            Children.Add(_measurementsPage);
            Children.Add(_formsPage);
            Children.Add(_notesPage);
            Children.Add(_attachmentsPage);
            Children.Add(_propertiesPage);

            InitializeComponent();
        }

        public bool IsCurrentTab(AbstractAssetSubpage assetTab) {
            return _currentAssetPage == assetTab;
        }

        public void RefreshIfNecessary() {
            _currentAssetPage?.RefreshIfNecessary();
        }

        public AbstractAssetSubpage CurrentAssetPage { set => _currentAssetPage = value;  }

        private volatile MobileAsset _asset;

        public MobileAsset Asset {
            get => _asset;
            set {
                // Null clears the asset; otherwise the stored asset is a fresh database copy
                // looked up by AssetId, not the instance passed in.
                _asset = value == null ? null : DatabaseService.Instance.GetAsset(value.AssetId.Value, null);
                foreach (var page in Children)
                {
                    // The direct cast relies on the constructor adding only AbstractAssetSubpage
                    // children.
                    var tab = (AbstractAssetSubpage)page;
                    tab.Asset = _asset;
                }
            }
        }

        private readonly MeasurementsPage _measurementsPage;
        private readonly FormsPage _formsPage;
        private readonly NotesPage _notesPage;
        private readonly AttachmentsPage _attachmentsPage;
        private readonly PropertiesPage _propertiesPage;

        public bool IsDirty => IsMeasurementsDirty || IsFormsDirty || IsNotesDirty || IsAttachmentsDirty || IsPropertiesDirty;

        private bool IsTabDirty(AbstractAssetSubpage tab)
        {
            // Without an asset a tab never counts as dirty, whatever its own flag says.
            return Asset != null && tab.IsDirty;
        }

        public bool IsMeasurementsDirty => IsTabDirty(_measurementsPage);
        public bool IsFormsDirty => IsTabDirty(_formsPage);
        public bool IsNotesDirty => IsTabDirty(_notesPage);
        public bool IsAttachmentsDirty => IsTabDirty(_attachmentsPage);
        public bool IsPropertiesDirty => IsTabDirty(_propertiesPage);
    }
}
