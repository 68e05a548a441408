/*
 * Base view model for one editable block of experiment settings, reaching both experiment objects
 * through the shared main settings view. BeginEdit reloads the experiment from its model, lets the
 * subclass prepare in OnEdit, then registers the block with the main view. EndEditAsync first asks
 * the subclass hook OnSave or OnCancel. It then either awaits the subclass's SaveAsync or reloads
 * the model, and finally unregisters the block. Closing the view while editing with unsaved
 * changes asks the user first.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

using MahApps.Metro.IconPacks;

using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using Metro = RENRIVAN.UIBase.Metro;

namespace RENRIVAN.HstudioNG.UI.Functions.ExperimentView {
	public abstract class VMSettingsBlock : VMViewPage {

		protected VMExperimentViewSettings mMainView;
		protected IUIServices mUIServices;
		bool mIsEditing;
		bool mIsEnabled = true;

		public VMExperiment SourceExperiment => mMainView.SourceExperiment;
		public VMExperiment Experiment => mMainView.Experiment;
		public VMExperimentViewSettings MainView => mMainView;

		public bool IsEditing { get => mIsEditing; set => SetProperty(ref mIsEditing, value, nameof(IsEditing)); }
		public bool IsEnabled { get => mIsEnabled; set => SetProperty(ref mIsEnabled, value, nameof(IsEnabled)); }

		/// <summary>
		/// Each get builds a new command. Edit is offered only when the block is neither busy nor
		/// already editing.
		/// </summary>
		public ICommand BeginEditCommand {
			get =>
				new RelayCommand(p => BeginEdit(), p => !IsBusy && !IsEditing,
					"Edit", Metro.Icons.Icon(PackIconFontAwesomeKind.PencilRegular));
		}

		public ICommand SaveEditCommand {
			get =>
				new RelayCommand(async p => await EndEditAsync(save: true), p => !IsBusy && IsEditing && HasChanges(),
					"Save", Metro.Icons.Icon(PackIconFontAwesomeKind.SaveRegular), "Save changes");
		}

		public ICommand CancelEditCommand {
			get =>
				new RelayCommand(async p => await EndEditAsync(save: false), p => !IsBusy && IsEditing,
					"Cancel", Metro.Icons.Icon(PackIconFontAwesomeKind.ExitSolid), "Cancel editing");
		}

		public VMSettingsBlock(VMExperimentViewSettings main, IUIServices uiServices) {
			mMainView = main;
			mUIServices = uiServices;
		}

		protected void BeginEdit() {
			Experiment.LoadFromModel();
			OnEdit();
			mMainView.BeginEditBlock(this);
		}


		/// <summary>
		/// When OnSave or OnCancel returns false, nothing else happens and the block stays in
		/// editing. If saving throws, the error is logged and shown, and EndEditBlock is skipped,
		/// so editing continues. IsBusy is reset in finally either way.
		/// </summary>
		protected async Task EndEditAsync(bool save) {
			if (save) {
				if (OnSave()) {
					try {
						IsBusy = true;
						await SaveAsync();
						mMainView.EndEditBlock(this);
					} catch (Exception ex) {
						App.LogException(ex);
						mUIServices.MessageBoxes.Show("Error", "There was a problem saving changes to the experiment.", ex.Message, icon: MessageIcon.Error);
					} finally {
						IsBusy = false;
					}
				} else {
					return;
				}
			} else {
				if (OnCancel()) {
					// Discarding changes needs an explicit Yes. The default answer No returns and
					// keeps the edit open.
					if (HasChanges()) {
						this.ActivateView();
						if (mUIServices.MessageBoxes.Show("Cancel edit", "OK to discard changes?", options: MessageOptions.YesNo, defaultResult: MessageResult.No) != MessageResult.Yes) {
							return;
						}
					}
					// Reloading from the model drops whatever was edited in the block before it is
					// unregistered.
					Experiment.LoadFromModel();
					mMainView.EndEditBlock(this);
				} else {
					return;
				}
			}
		}

		/// <summary>
		/// Subclasses override this when their changes are not tracked on the experiment itself.
		/// </summary>
		protected virtual bool HasChanges() {
			return Experiment.HasChanges;
		}

		protected virtual void OnEdit() { }
		protected virtual bool OnSave() { return true; }
		protected virtual bool OnCancel() { return true; }
		protected abstract Task SaveAsync();

		/// <summary>
		/// Returns true only when editing with changes and the user does not confirm discarding
		/// them. Otherwise it returns false.
		/// </summary>
		protected override bool OnViewClosingInternal() {
			if (IsEditing && HasChanges()) {
				this.ActivateView();
				if (mUIServices.MessageBoxes.Show("Close", "You are editing the experiment setup. OK to close and discard changes?", options: MessageOptions.YesNo, defaultResult: MessageResult.No) != MessageResult.Yes) {
					return true;
				}
			}
			return false;
		}
	}
}
