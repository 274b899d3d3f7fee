namespace BootstrapperUX.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel.Composition;
    using System.Linq;
    using Prism.Commands;
    using Prism.Mvvm;
    using UWDBootstrapper_Common;

    /// <summary>
    /// ViewModel for the Modify components page of the user interface
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ModifyComponentsViewModel : BindableBase
    {
        #region Fields
        /// <summary>
        /// Static, so every instance shares it even though each view model is created per import.
        /// Each constructor replaces it, so CheckedFeaturesCollection returns the collection from
        /// the most recently built instance.
        /// </summary>
        private static ObservableCollection<bool> m_checkedFeaturesCollection;

        private bool m_areThereChanges;
        private List<bool> m_initialCheckedFeatures;
        #endregion

        /// <summary>
        /// The constructor of the ModifyComponentsViewModel.
        /// </summary>
        /// <param name="installerUIWindowViewModel">The installer window view model.</param>
        [ImportingConstructor]
        public ModifyComponentsViewModel(InstallerUIWindowViewModel installerUIWindowViewModel)
        {
            this.InstallerUIWindowViewModel = installerUIWindowViewModel;

            this.CancelCommand = new DelegateCommand(this.InstallerUIWindowViewModel.Cancel);
            this.BackCommand = new DelegateCommand(this.InstallerUIWindowViewModel.SwitchToPreviousView);
            this.ModifyCommand = new DelegateCommand(this.InstallerUIWindowViewModel.Modify, this.GetAreThereChangesValue);

            this.m_initialCheckedFeatures = new List<bool>();
            m_checkedFeaturesCollection = new ObservableCollection<bool>();
        }

        #region Properties

        /// <summary>
        /// Boolean for if there are changes to be managed or not.
        /// </summary>
        public bool AreThereChanges
        {
            get
            {
                return this.m_areThereChanges;
            }

            set
            {
                this.SetProperty(ref this.m_areThereChanges, value);
                // Re-evaluates the Modify command, which is enabled only while AreThereChanges is
                // true.
                this.ModifyCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Property that will be bound by the Command property of our UI
        /// </summary>
        public DelegateCommand BackCommand { get; private set; }

        /// <summary>
        /// Property that will be bound by the Command property of our UI
        /// </summary>
        public DelegateCommand CancelCommand { get; private set; }

        /// <summary>
        /// Property that will be bounds by the CheckBox property of our UI.
        /// </summary>
        public ObservableCollection<bool> CheckedFeaturesCollection
        {
            get { return ModifyComponentsViewModel.m_checkedFeaturesCollection; }
        }

        /// <summary>
        /// Property that contains the installerUIWindowViewModel
        /// </summary>
        public InstallerUIWindowViewModel InstallerUIWindowViewModel { get; set; }

        /// <summary>
        /// Property that will be bound by the Command property of our UI.
        /// </summary>
        public DelegateCommand ModifyCommand { get; private set; }
        #endregion

        #region Public methods
        /// <summary>
        /// Method to initialize the initial and the currently checked features from the selected features.
        /// </summary>
        public void InitSelectedFeatures()
        {
            // The baseline is filled before the live collection, and both come from the same
            // BundleSettings.Features, so they start out equal.
            ICollection<bool> initialStates = this.m_initialCheckedFeatures;
            this.InitSelectedFeatures(ref initialStates);

            ICollection<bool> currentStates = ModifyComponentsViewModel.m_checkedFeaturesCollection;
            // The handler is detached while the live collection is refilled. Otherwise each Clear
            // and Add would fire it and recompute changes mid-fill. Removing it first also stops a
            // second call from subscribing it twice.
            ModifyComponentsViewModel.m_checkedFeaturesCollection.CollectionChanged -= this.CheckedFeatures_CollectionChanged;
            this.InitSelectedFeatures(ref currentStates);
            ModifyComponentsViewModel.m_checkedFeaturesCollection.CollectionChanged += this.CheckedFeatures_CollectionChanged;
        }
        #endregion
        #region Private methods
        private void CheckedFeatures_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ObservableCollection<bool> checkedFeaturesCollection = sender as ObservableCollection<bool>;
            if (checkedFeaturesCollection == null)
            {
                throw new ArgumentNullException(nameof(checkedFeaturesCollection));
            }
            
            // Only Replace, which sets an element by index when a box is toggled, writes to
            // BundleSettings.Features. Position i maps to the i-th entry of SelectableFeatures, so
            // both must keep the same order.
            if (e.Action == NotifyCollectionChangedAction.Replace)
            {
                KeyValuePair<string, ISelectableFeature> item = this.InstallerUIWindowViewModel.Model.BundleDefinition.SelectableFeatures.ElementAtOrDefault(e.NewStartingIndex);
                if (checkedFeaturesCollection[e.NewStartingIndex])
                {
                    this.InstallerUIWindowViewModel.Model.BundleSettings.Features.Add(item.Key);
                }
                else
                {
                    this.InstallerUIWindowViewModel.Model.BundleSettings.Features.Remove(item.Key);
                }
            }

            this.UpdateAreThereChanges();
        }

        private bool GetAreThereChangesValue()
        {
            return this.AreThereChanges;
        }

        /// <summary>
        /// Cleared first so repeated calls rebuild the list instead of appending. Yields one bool
        /// per selectable feature, in SelectableFeatures order, set to true when its key is in
        /// Features.
        /// </summary>
        private void InitSelectedFeatures(ref ICollection<bool> collection)
        {
            collection.Clear();
            foreach (KeyValuePair<string, ISelectableFeature> item in this.InstallerUIWindowViewModel.Model.BundleDefinition.SelectableFeatures)
            {
                if (this.InstallerUIWindowViewModel.Model.BundleSettings.Features.Contains(item.Key))
                {
                    collection.Add(true);
                }
                else
                {
                    collection.Add(false);
                }
            }
        }

        private void UpdateAreThereChanges()
        {
            // Loops over the baseline count and expects the live collection to be at least that
            // long. For example, a baseline of [true, false] against [true, true] gives true.
            // Toggling back to [true, false] gives false and disables Modify.
            for (int i = 0; i < this.m_initialCheckedFeatures.Count(); i++)
            {
                if (this.m_initialCheckedFeatures[i] != m_checkedFeaturesCollection[i])
                {
                    this.AreThereChanges = true;
                    return;
                }
            }

            this.AreThereChanges = false;
        }
        #endregion
    }
}
