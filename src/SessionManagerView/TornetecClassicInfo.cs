/*
 * View-model entry for one installation set that wraps an integrator chosen by installation set
 * type and raises PropertyChanged when IsChecked changes. The constructor picks the TargetLink or
 * ModelCompare integrator, or throws for other types. Initialize copies the current integration
 * state into IsChecked, while Integrate and Disintegrate pass straight to the integrator.
 * IsCheckBoxEnabled combines the integrator's own permission with a MATLAB version check on the
 * wrapped installation set.
 */
using System;
using System.ComponentModel;
using torneTec.Common.Matlab;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerInterfaces.Enums;

namespace torneTec.SessionManagerGUI.SessionManagerView
{
	public class TornetecClassicInfo : INotifyPropertyChanged
	{
		private ITornetecClassicIntegrator integrator;
		private bool isChecked;

		internal TornetecClassicInfo(IInstallationSet installationSet, InstallationSetInfo currentInstSet)
		{
			InstallationSet = installationSet;
			// TargetLink and TL_BLOCKSET share one integrator. Any kind other than these and
			// ModelCompare throws ArgumentException.
			if (currentInstSet.Type == InstallationSetKind.TargetLink || currentInstSet.Type == InstallationSetKind.TL_BLOCKSET)
			{
				integrator = new TlTornetecClassicIntegrator(installationSet, currentInstSet);
			}
			else if (currentInstSet.Type == InstallationSetKind.ModelCompare)
			{
				integrator = new MocTornetecClassicIntegrator(installationSet, currentInstSet);
			}
			else
			{
				throw new ArgumentException(String.Format("Internal: invalid installation set type for tornetec classic integration"), "currentInstSet");
			}
		}

		internal void Initialize()
		{
			// Assigning through the property raises PropertyChanged, so bound views pick up the
			// integrator's state.
			IsChecked = integrator.IsIntegrated();
		}

		internal void Integrate()
		{
			integrator.Integrate();
		}

		internal void Disintegrate()
		{
			integrator.Disintegrate();
		}

		internal IInstallationSet InstallationSet { get; private set; }

		// this is only a shortcut, the original property in the contained installation set should get preferred
		public string DisplayName { get { return InstallationSet.DisplayName; } }

		// this is only a shortcut, the original property in the contained installation set should get preferred
		public string RootDirectory { get { return InstallationSet.RootDirectory; } }

		public bool IsCheckBoxEnabled
		{
			get
			{
				// Both conditions must hold. The version check runs even when the first is false,
				// because &= does not short-circuit.
				bool result = integrator.CanModifyTornetecClassicAccordingly();
				result &= IsAssociatedMatlabVersionLessR2007b();
				return result;
			}
		}

		private bool IsAssociatedMatlabVersionLessR2007b()
		{
			bool result = false;

			InstallServiceProvider installServiceProvider = ApplicationState.GetInstance().MatlabServiceProvider;
			IMatlabQuery matlabQuery = installServiceProvider.CreateMatlabQuery();

			// TL 4.1 for Matlab R2008a not installable, therefore check for version below R2007b only
			if (this.InstallationSet.Type == InstallationSetKind.SystemDesk)
			{
				try
				{
					string matlabInstallationForClassicTornetecInstallation;
					bool ok = matlabQuery.GetMatlabInstallationForClassicTornetecInstallation(this.InstallationSet.RootDirectory, out matlabInstallationForClassicTornetecInstallation);
					if (ok)
					{
						IInstallService matlabInstallService = installServiceProvider.CreateInstallService(matlabInstallationForClassicTornetecInstallation);
						if (matlabInstallService.VerifyMatlabInstallation())
						{
							string matlabVersion = matlabInstallService.MatlabVersionShort;
							if (matlabQuery.IsValidVersion(matlabVersion))
							{
								string r2007bOr2008aVersion = "7.5";
								// True only when the version is below 7.5. For example, 7.4 gives
								// true, while 7.5 and 7.6 give false.
								if (!matlabQuery.IsSourceVersionGreaterDestinationVersion(matlabVersion, r2007bOr2008aVersion)
									&& !matlabQuery.AreVersionsEqual(matlabVersion, r2007bOr2008aVersion))
								{
									result = true;
								}
							}
						}
					}
				}
				catch
				{ }
			}

			return result;
		}

		public bool IsChecked
		{
			get { return isChecked; }
			set
			{
				// Raises PropertyChanged on every set, even when the value is unchanged.
				isChecked = value;
				OnPropertyChanged("IsChecked");
			}
		}

		public string UserMessage { get; internal set; }

		public event PropertyChangedEventHandler PropertyChanged;
		public void OnPropertyChanged(string property)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(property));
		}
	}
}
