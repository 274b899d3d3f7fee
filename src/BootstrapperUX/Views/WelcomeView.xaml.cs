/*
 * Welcome page that shows localized welcome text and a list of components placed below it in code.
 * With multi-selection enabled, the list is one checkbox per selectable feature, each bound by
 * index to the view model's checked-features collection. Otherwise it is read-only text blocks for
 * the features the bundle will install, with features that share a group shown once per group. The
 * list is rebuilt on every render. Earlier generated elements are tracked in
 * m_componentSelectionList and removed from the grid before new ones are added, so repeated
 * renders do not stack duplicates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using UWDBootstrapper_Common;
using BootstrapperUX.Models;
using BootstrapperUX.ViewModels;

namespace BootstrapperUX.Views
{
    /// <summary>
    /// Interaction logic for WelcomeView.xaml
    /// </summary>
    [Export("WelcomeView", typeof(UserControl)), PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class WelcomeView : UserControl
    {
        /// <summary>
        /// Vertical steps between successive checkboxes and between successive text blocks. The
        /// first item of either list sits at a top margin of 122.
        /// </summary>
        private const int COMPONENTS_CHECKBOX_TOP_MARGIN_SPACE = 25;
        private const int COMPONENTS_FONT_SIZE = 14;
        private const int COMPONENTS_TEXTBLOCK_TOP_MARGIN_SPACE = 22;
        /// <summary>
        /// Thickness is a struct, so the builders copy these into locals and advance the copy. The
        /// readonly fields keep their starting values across rebuilds.
        /// </summary>
        private readonly Thickness FIRST_CHECKBOX_COMPONENT_MARGIN = new Thickness(32, 122, 0, 0);
        private readonly Thickness FIRST_TEXTBLOCK_COMPONENT_MARGIN = new Thickness(10, 122, 0, 0);
        /// <summary>
        /// Holds the elements the builders added to WelcomePanelGrid, so the next rebuild can
        /// remove exactly those and leave the XAML-defined children alone.
        /// </summary>
        private List<UIElement> m_componentSelectionList = null;

        [ImportingConstructor]
        public WelcomeView(WelcomeViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();

            m_componentSelectionList = new List<UIElement>();

            NextButton.Content = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_BootStrapper_Next");
            CancelButton.Content = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_BootStrapper_Cancel");
            
            var welcomeLocalizedString = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_BootStrapper_WelcomeMessage");
            // Burn variables are resolved only for a string that was found; a null lookup stays
            // null.
            WelcomeMessageTextBlock.Text = welcomeLocalizedString != null ? viewModel.InstallerUIWindowViewModel.Model.ResolveBurnVariables(welcomeLocalizedString) : welcomeLocalizedString;

            var followingComponentsInstalledLocalizedString = string.Empty;
            // The heading differs between the checkbox layout and the read-only list, matching the
            // branch OnRender takes.
            if (viewModel.InstallerUIWindowViewModel.Model.GUIComponentMultiSelectionEnabled)
            {
                followingComponentsInstalledLocalizedString = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_BootStrapper_WelcomeMessageComponentSelection");
            }
            else
            {
                followingComponentsInstalledLocalizedString = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_BootStrapper_WelcomeMessageComponents");
            }
            FollowingComponentsTitleTextBlock.Text = followingComponentsInstalledLocalizedString != null ? viewModel.InstallerUIWindowViewModel.Model.ResolveBurnVariables(followingComponentsInstalledLocalizedString) : followingComponentsInstalledLocalizedString;
        }

		/// <summary>
		/// Building the list here makes it reflect the model's current state each time WPF renders
		/// the control. DataContext must be a WelcomeViewModel, otherwise this throws.
		/// </summary>
		protected override void OnRender(DrawingContext drawingContext)
		{
            var welcomeViewModel = DataContext as WelcomeViewModel;
            if (welcomeViewModel == null)
            {
                throw new ArgumentNullException("viewModel");
            }

            // Called before either list is built, on every render.
            welcomeViewModel.InitSelectedFeatures();

            if (welcomeViewModel.InstallerUIWindowViewModel.Model.GUIComponentMultiSelectionEnabled)
            {
                var selectableFeaturesList = welcomeViewModel.InstallerUIWindowViewModel.Model.BundleDefinition.SelectableFeatures.Select(x => x.Value).ToArray();
                BuildComponentMultiSelectionList(selectableFeaturesList);
            }
			else
			{
                // The display order follows this HashSet's enumeration, which is not guaranteed to
                // match the package order.
                var featuresToBeInstalled = new HashSet<ISelectableFeature>();
                foreach (KeyValuePair<string, IPackage> package in welcomeViewModel.InstallerUIWindowViewModel.Model.Bundle.Packages)
                {
                    if (package.Value.Installable)
                    {
                        if (package.Value is InfPackage || package.Value is MsiPackage || package.Value is ExePackage)
                        {
                            // A package is listed only if it is installable, is an INF, MSI or EXE
                            // package, is named in BundleSettings.Features, and has a selectable
                            // feature under the same key. Its engine numeric variable (key +
                            // "_Install") must also equal 1; for example, key "Core" needs
                            // "Core_Install" to be 1.
                            if (welcomeViewModel.InstallerUIWindowViewModel.Model.BundleSettings.Features.Contains(package.Key) && welcomeViewModel.InstallerUIWindowViewModel.Model.BundleDefinition.SelectableFeatures.ContainsKey(package.Key) && welcomeViewModel.InstallerUIWindowViewModel.Model.EngineWrapper.GetNumericVariable(package.Key + "_Install") == 1)
                            {
                                featuresToBeInstalled.Add(welcomeViewModel.InstallerUIWindowViewModel.Model.BundleDefinition.SelectableFeatures[package.Key]);
                            }
                        }
                    }
                }
                BuildComponentsList(featuresToBeInstalled);
            }

            base.OnRender(drawingContext);
        }

		private void BuildComponentMultiSelectionList(ISelectableFeature[] featureList)
		{
            var checkboxMargin = FIRST_CHECKBOX_COMPONENT_MARGIN;
            int i = 0;
            var viewModel = DataContext as WelcomeViewModel;
			if (viewModel == null)
			{
				throw new ArgumentNullException("viewModel");
			}

			ClearComponentsList();
            foreach (var feature in featureList)
            {
                var checkBox = new CheckBox();
                checkBox.Name = feature.Id + "_Checkbox";
                checkBox.Content = feature.LocalizedName;
                checkBox.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                checkBox.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                checkBox.Margin = checkboxMargin;
                checkBox.FontSize = COMPONENTS_FONT_SIZE;
                checkBox.ToolTip = feature.LocalizedDescription;
                // Each checkbox receives the current margin copy, and the next one moves down 25,
                // giving tops of 122, 147 and 172 for three features.
                checkboxMargin.Top += COMPONENTS_CHECKBOX_TOP_MARGIN_SPACE;

                Binding binding = new Binding();
                binding.Source = viewModel.CheckedFeaturesCollection;
                // "[i]" binds IsChecked through the collection's indexer, so checkbox i reads and
                // writes element i. The collection needs at least as many entries as there are
                // features, in the same order as the SelectableFeatures values.
                binding.Path = new PropertyPath($"[{i}]");

                BindingOperations.SetBinding(checkBox, ToggleButton.IsCheckedProperty, binding);

                m_componentSelectionList.Add(checkBox);
                WelcomePanelGrid.Children.Add(checkBox);

                ++i;
            }
        }

        /// <summary>
        /// Features in a group yield one text block for the group. For example, A and B in group G
        /// plus ungrouped C give two entries: G at top 122 and C at 144.
        /// </summary>
        private void BuildComponentsList(HashSet<ISelectableFeature> featureList)
        {
            var textBlockMargin = FIRST_TEXTBLOCK_COMPONENT_MARGIN;

            ClearComponentsList();
            var addedSelectableFeaturesGroups = new Dictionary<string, SelectableFeaturesGroup>();
            foreach (var feature in featureList)
            {
                TextBlock tb;
                if (feature.SelectableFeaturesGroup != null)
                {
                    if (addedSelectableFeaturesGroups.ContainsKey(feature.SelectableFeaturesGroup.Id))
                    {
                        // Later members of a group already shown add nothing and do not advance
                        // the margin, so no gap is left.
                        continue;
                    }

                    addedSelectableFeaturesGroups.Add(feature.SelectableFeaturesGroup.Id, feature.SelectableFeaturesGroup);
                    tb = BuildComponentTextBlock(feature.SelectableFeaturesGroup.Id, feature.SelectableFeaturesGroup.LocalizedName, feature.SelectableFeaturesGroup.LocalizedDescription, textBlockMargin);
                }
                else
                {
                    tb = BuildComponentTextBlock(feature.Id, feature.LocalizedName, feature.LocalizedDescription, textBlockMargin);
                }

                textBlockMargin.Top += COMPONENTS_TEXTBLOCK_TOP_MARGIN_SPACE;

                m_componentSelectionList.Add(tb);
                WelcomePanelGrid.Children.Add(tb);
            }
        }

		private TextBlock BuildComponentTextBlock(string id, string localizedName, string localizedDescription, Thickness margin)
		{
            var tb = new TextBlock();
            tb.Name = id + "_Label";
            tb.Text = localizedName;
            tb.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            tb.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            tb.Margin = margin;
            tb.FontSize = COMPONENTS_FONT_SIZE;
            tb.ToolTip = localizedDescription;
            return tb;
		}

		/// <summary>
		/// Removes only the generated elements from the grid, then forgets them so the list starts
		/// empty for the next build.
		/// </summary>
		private void ClearComponentsList()
		{
            foreach (var component in m_componentSelectionList)
            {
                WelcomePanelGrid.Children.Remove(component);
            }

            m_componentSelectionList.Clear();
		}
	}
}
