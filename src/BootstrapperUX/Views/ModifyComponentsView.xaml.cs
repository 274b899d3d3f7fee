/*
 * Shows the modify page, where each selectable feature of the bundle gets a checkbox bound by
 * position to an entry in the view model's CheckedFeaturesCollection. The checkboxes are built in
 * code rather than XAML. On each render the view asks the view model to initialize its selections,
 * removes the checkboxes it added earlier, and lays out a fresh column of them in the panel grid.
 * The constructor sets the localized captions and, when the process is not elevated, puts a shield
 * icon beside the Modify caption.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using BootstrapperUX.ViewModels;
using UWDBootstrapper_Common;

namespace BootstrapperUX.Views
{
    [System.ComponentModel.Composition.Export("ModifyComponentsView", typeof(UserControl))]
    [System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
    public partial class ModifyComponentsView : UserControl
    {
        private const int COMPONENTS_CHECKBOX_TOP_MARGIN_SPACE = 25;
        private const int COMPONENTS_FONT_SIZE = 14;

        /// <summary>
        /// Tracks only the checkboxes this class added, so they can be removed without touching
        /// controls declared in XAML inside the same grid.
        /// </summary>
        private List<UIElement> m_componentSelectionList;
        /// <summary>
        /// Thickness is a struct, so copying this into a local and shifting its Top leaves this
        /// starting position unchanged for the next rebuild.
        /// </summary>
        private readonly Thickness FIRST_CHECKBOX_COMPONENT_MARGIN = new Thickness(32, 100, 0, 0);

        [System.ComponentModel.Composition.ImportingConstructor]
        public ModifyComponentsView(ModifyComponentsViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
            m_componentSelectionList = new List<UIElement>();
            ModifyMessageTextBlock.Text = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_Modify_ComponentsSelection");
            ModifyTitleLabel.Content = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_Modify_Title");
            BackButton.Content = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_BootStrapper_Back");
            CancelButton.Content = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_BootStrapper_Cancel");

            if (viewModel.InstallerUIWindowViewModel.Model.IsElevated)
            {
                ModifyButton.Content = viewModel.InstallerUIWindowViewModel.Model.GetLocalizedString("IDS_Modify_Modify");
            }
            else
            {
                SetUACIcon(ModifyButton, "IDS_Modify_Modify");
            }
        }

        /// <summary>
        /// Rebuilding here refreshes the feature list and checkbox states each time WPF renders the
        /// view, after InitSelectedFeatures has prepared the collection that the bindings read.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            var viewModel = this.DataContext as ModifyComponentsViewModel;
            if (viewModel == null)
            {
                throw new ArgumentNullException("viewModel");
            }

            viewModel.InitSelectedFeatures();
            ISelectableFeature[] featureList = viewModel.InstallerUIWindowViewModel.Model.BundleDefinition.SelectableFeatures.Select(x => x.Value).ToArray();

            BuildComponentMultiSelectionList(featureList);

            base.OnRender(drawingContext);
        }

        private void BuildComponentMultiSelectionList(ISelectableFeature[] featureList)
        {
            // The first checkbox sits 100 units from the top and each later one 25 units lower, so
            // three features land at 100, 125 and 150.
            Thickness checkBoxComponentMargin = FIRST_CHECKBOX_COMPONENT_MARGIN;
            var featureIndex = 0;

            var viewModel = this.DataContext as ModifyComponentsViewModel;
            if (viewModel == null)
            {
                throw new ArgumentNullException("viewModel");
            }

            ClearComponentsList();

            foreach (var selectableFeature in featureList)
            {
                var checkBox = new CheckBox();
                // Element names are formed from feature Ids, so an Id must make a valid WPF
                // element name for this assignment to succeed.
                checkBox.Name = $"{selectableFeature.Id}_Checkbox";
                checkBox.Content = selectableFeature.LocalizedName;
                checkBox.HorizontalAlignment = HorizontalAlignment.Left;
                checkBox.VerticalAlignment = VerticalAlignment.Top;
                checkBox.Margin = checkBoxComponentMargin;
                checkBox.FontSize = COMPONENTS_FONT_SIZE;
                checkBox.ToolTip = selectableFeature.LocalizedDescription;

                checkBoxComponentMargin.Top += COMPONENTS_CHECKBOX_TOP_MARGIN_SPACE;

                // The path is a positional indexer, such as [2] for the third feature, so entry i
                // of CheckedFeaturesCollection must describe featureList[i]. IsChecked binds
                // two-way by default, so clicks write back into the collection.
                Binding b = new Binding();
                b.Source = viewModel.CheckedFeaturesCollection;
                b.Path = new PropertyPath(string.Format("[{0}]", featureIndex));

                BindingOperations.SetBinding(checkBox, ToggleButton.IsCheckedProperty, b);

                m_componentSelectionList.Add(checkBox);
                ModifyComponentsPanelGrid.Children.Add(checkBox);

                featureIndex++;
            }
        }

        /// <summary>
        /// Removing the previous checkboxes first keeps repeated renders from stacking duplicates
        /// in the grid.
        /// </summary>
        private void ClearComponentsList()
        {
            foreach (var uiElement in m_componentSelectionList)
            {
                ModifyComponentsPanelGrid.Children.Remove(uiElement);
            }

            m_componentSelectionList.Clear();
        }

        /// <summary>
        /// Replaces the button content with a 15 by 15 shield icon followed by the caption for the
        /// localizedString key, with a 4 unit gap between them.
        /// </summary>
        private void SetUACIcon(Button button, string localizedString)
        {
            StackPanel sp_content;
            Label lb_content;
            Image imageUAC;

            sp_content = new StackPanel();
            sp_content.Orientation = Orientation.Horizontal;

            var src = (this.DataContext as ModifyComponentsViewModel)?.InstallerUIWindowViewModel.WpfWrapper.CreateUACIcon();
            imageUAC = new Image();
            imageUAC.Source = src;
            imageUAC.Width = 15;
            imageUAC.Height = 15;
            imageUAC.Margin = new Thickness(0, 0, 4, 0);
            lb_content = new Label();
            lb_content.Content = (this.DataContext as ModifyComponentsViewModel)?.InstallerUIWindowViewModel.Model.GetLocalizedString(localizedString);
            lb_content.Height = 20;
            sp_content.Children.Add(imageUAC);
            sp_content.Children.Add(lb_content);

            button.Content = sp_content;
        }
    }
}
