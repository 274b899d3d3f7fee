/*
 * Backs the welcome page's feature checkboxes and navigation. CheckedFeaturesCollection holds one
 * bool per selectable feature, in the enumeration order of the bundle definition's
 * SelectableFeatures. InitSelectedFeatures fills it from the bundle settings; after that, Replace
 * edits from the view add or remove the matching feature key in those settings. Any such edit sets
 * a flag so that Next refreshes the model's packages once before switching to the install view.
 * Next is enabled only while at least one box is checked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Prism.Commands;
using Prism.Mvvm;
using UWDBootstrapper_Common;

namespace BootstrapperUX.ViewModels
{
    [Export, PartCreationPolicy(CreationPolicy.NonShared)]
    public class WelcomeViewModel : BindableBase
    {
        /// <summary>
        /// Static, so each newly constructed instance replaces the collection that every instance
        /// reads through CheckedFeaturesCollection.
        /// </summary>
        private static ObservableCollection<bool> m_checkedFeaturesCollection;
        private bool m_areThereCheckedFeatures;
        /// <summary>
        /// Set by a Replace edit and cleared once Next has called UpdatePackages, so packages are
        /// rebuilt only after the selection changed.
        /// </summary>
        private bool m_checkedFeaturesUpdated;

        [ImportingConstructor]
        public WelcomeViewModel(InstallerUIWindowViewModel installerUIWindowViewModel)
        {
            InstallerUIWindowViewModel = installerUIWindowViewModel;
            m_checkedFeaturesUpdated = false;

            // GetAreThereCheckedFeaturesValue is the can-execute check, so Next stays disabled
            // while no feature is checked.
            NextCommand = new DelegateCommand(() =>
            {
                if (m_checkedFeaturesUpdated)
                {
                    InstallerUIWindowViewModel.Model.UpdatePackages();
                    m_checkedFeaturesUpdated = false;
                }
                InstallerUIWindowViewModel.SwitchCurrentView(InstallerUIWindowViewModel.InstallView);
            }, GetAreThereCheckedFeaturesValue);
            CancelCommand = new DelegateCommand(InstallerUIWindowViewModel.Cancel);

            m_checkedFeaturesCollection = new ObservableCollection<bool>();
            m_checkedFeaturesCollection.CollectionChanged += CheckedFeatures_CollectionChanged;
        }

        public bool AreThereCheckedFeatures
        {
            get => m_areThereCheckedFeatures;
            set
            {
                SetProperty(ref m_areThereCheckedFeatures, value);
                // Raised on every assignment, even when the value is unchanged, so the Next button
                // re-queries its can-execute state.
                NextCommand.RaiseCanExecuteChanged();
            }
        }

        public DelegateCommand CancelCommand { get; private set; }
        public ObservableCollection<bool> CheckedFeaturesCollection => m_checkedFeaturesCollection;
        public InstallerUIWindowViewModel InstallerUIWindowViewModel { get; set; }
        public DelegateCommand NextCommand { get; private set; }

        public void InitSelectedFeatures()
        {
            ICollection<bool> checkedFeaturesCollectionRef = m_checkedFeaturesCollection;
            // Unhook feature change handling while updating to avoid callbacks.
            m_checkedFeaturesCollection.CollectionChanged -= CheckedFeatures_CollectionChanged;

            InitSelectedFeatures(ref checkedFeaturesCollectionRef);

            // Re-attach feature change handling
            m_checkedFeaturesCollection.CollectionChanged += CheckedFeatures_CollectionChanged;

            // The flag is recomputed once here, because the handler was detached while the
            // collection was refilled.
            UpdateAreThereCheckedFeatures();
        }

        /// <summary>
        /// Only Replace actions, such as setting an element by index, change the bundle settings.
        /// The index is matched to the selectable feature at the same position, so the collection
        /// order must follow InitSelectedFeatures. Add, Remove and Reset actions only recompute the
        /// checked flag. A sender that is not an ObservableCollection&lt;bool&gt; throws.
        /// </summary>
        private void CheckedFeatures_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!(sender is ObservableCollection<bool> checkedFeaturesCollection))
            {
                throw new ArgumentNullException("checkedFeaturesCollection");
            }

            if (e.Action == NotifyCollectionChangedAction.Replace)
            {
                m_checkedFeaturesUpdated = true;
                // ElementAtOrDefault gives a default pair with a null key when the index is beyond
                // the feature count.
                var keyValuePair = InstallerUIWindowViewModel.Model.BundleDefinition.SelectableFeatures.ElementAtOrDefault(e.NewStartingIndex);
                if (checkedFeaturesCollection[e.NewStartingIndex])
                {
                    // Checking a box adds the feature key to the settings, and unchecking removes
                    // it.
                    InstallerUIWindowViewModel.Model.BundleSettings.Features.Add(keyValuePair.Key);
                }
                else
                {
                    InstallerUIWindowViewModel.Model.BundleSettings.Features.Remove(keyValuePair.Key);
                }
            }

            UpdateAreThereCheckedFeatures();
        }

        private bool GetAreThereCheckedFeaturesValue()
        {
            return AreThereCheckedFeatures;
        }

        /// <summary>
        /// Clears the collection, then adds one entry per selectable feature: true when the
        /// settings contain its key. For example, features A, B, C with settings {B} give [false,
        /// true, false].
        /// </summary>
        private void InitSelectedFeatures(ref ICollection<bool> collection)
        {
            collection.Clear();
            foreach (var keyValuePair in InstallerUIWindowViewModel.Model.BundleDefinition.SelectableFeatures)
            {
                if (InstallerUIWindowViewModel.Model.BundleSettings.Features.Contains(keyValuePair.Key))
                {
                    collection.Add(true);
                }
                else
                {
                    collection.Add(false);
                }
            }
        }

        private void UpdateAreThereCheckedFeatures()
        {
            // Counts the true entries: [false, true, false] gives 1, so the flag becomes true; an
            // empty collection gives false.
            var checkedCount = CheckedFeaturesCollection.Where(x => x).Count();
            AreThereCheckedFeatures = checkedCount > 0;
        }
    }
}
