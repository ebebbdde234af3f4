/*
 * Drives the server window by starting and stopping either an in-process Server or, when the
 * Windows service named App.ServiceName is installed, that service. The running state lives in
 * IsStarted, and its setter re-announces every Can* and service-status property that is computed
 * from it. Whether the service is installed or running is worked out on every read by running "sc
 * query" and scanning its output. Port and autostart settings go to App.Config, or to the service
 * start mode when the service exists. The model also backs up and restores data and the master
 * key, and migrates a legacy RC4 database by stopping the server, migrating off the UI thread and
 * then restarting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Linq.Expressions;
using NeuroTrac;
using NeuroTrac.Framework;
using NeuroTrac.Models;
using NeuroTracServer.Helpers;

namespace NeuroTracServer.ViewModels
{
	public class MainViewModel : WindowViewModel
	{
		private bool _isStarted;
		/// <summary>
		/// Set just before closing after a service install or uninstall, so CanClose skips the exit
		/// confirmation.
		/// </summary>
		private bool _forceClose;
		/// <summary>
		/// Stays null until a migration succeeds; until then every IsMigrationNeeded read analyzes
		/// the database file again.
		/// </summary>
		private bool? _migrationNeededCached;

		public MainViewModel()
		{
			Language = LanguageHelper.GetCurrentLanguage();
			// Must exist before CreateServer runs, because CreateServer clears it and wires server
			// events that add and remove clients.
			Clients = new ObservableCollection<Client>();
			CreateServer();
		}

		public ObservableCollection<Client> Clients { get; private set; }

		public string Title
		{
			get { return string.Format("{0} {1}", FrameworkApplication.Title, FrameworkApplication.FullVersion); }
		}

		#region Language

		private Language _language;

		public Language Language
		{
			get { return _language; }
			set
			{
				if (_language != value)
				{
					_language = value;
					NotifyChange(() => this.Language);
					if (value != null)
					{
						// Persists the language id to config; a null language is tracked but not
						// written.
						App.Config.Language = value.Id;
					}
				}
			}
		}

		#endregion Language

		#region Commands

		public bool IsStarted
		{
			get { return _isStarted; }
			set
			{
				if (_isStarted != value)
				{
					_isStarted = value;
					// All of these getters derive from IsStarted or re-query the service, so each
					// must be re-raised here or bound buttons keep stale enabled states.
					NotifyChange(() => this.IsStarted);
					NotifyChange(() => this.IsStopped);
					NotifyChange(() => this.CanStart);
					NotifyChange(() => this.CanStop);
					NotifyChange(() => this.CanExit);
					NotifyChange(() => this.CanBackupData);
					NotifyChange(() => this.CanRestore);
					NotifyChange(() => this.CanSetAutoStart);
					NotifyChange(() => this.CanInstallService);
					NotifyChange(() => this.CanUninstallService);
					// Notify service status changes
					NotifyChange(() => this.IsServiceInstalled);
					NotifyChange(() => this.IsServiceNotInstalled);
					NotifyChange(() => this.IsServiceStarted);
					NotifyChange(() => this.IsServiceNotStarted);
				}
			}
		}

		public bool IsStopped
		{
			get { return !IsStarted; }
		}

		/// <summary>
		/// Gets or sets the PortNumber for the Neuro Server
		/// </summary>
		public int PortNumber
		{
			get { return App.Config.PortNumber; }
			set
			{
				if (App.Config.PortNumber != value)
				{
					App.Config.PortNumber = value;
					NotifyChange(() => this.PortNumber);
				}
			}
		}

		/// <summary>
		/// Gets or sets whether the Neuro Server should automatically start when the application opens
		/// </summary>
		public bool AutoStart
		{
			get 
			{ 
				// With the service installed, the service start mode is the source of truth
				// ("auto" means true). Otherwise the config flag is read inverted, so
				// DisableAutoStart = false reads as AutoStart = true.
				if (IsServiceInstalled)
				{
					var startMode = WindowsServiceHelpers.GetServiceStartMode(
						onError: errorMessage => NeuroTrac.Framework.Show.Error("ServiceStartModeQueryFailed: {0}", errorMessage));
					return startMode.Equals("auto", StringComparison.OrdinalIgnoreCase);
				}
				else
				{
					return !App.Config.DisableAutoStart;
				}
			}
			set
			{
				if (IsServiceInstalled)
				{
					var currentStartMode = WindowsServiceHelpers.GetServiceStartMode(
						onError: errorMessage => NeuroTrac.Framework.Show.Error("ServiceStartModeQueryFailed: {0}", errorMessage));
					var shouldBeAuto = value;
					var isCurrentlyAuto = currentStartMode.Equals("auto", StringComparison.OrdinalIgnoreCase);

					// Setting true on a "demand" service requests "auto", and setting false on an
					// "auto" service requests "demand". When the states already match, nothing
					// happens.
					if (isCurrentlyAuto != shouldBeAuto)
					{
						UpdateServiceStartMode(shouldBeAuto ? "auto" : "demand");
						NotifyChange(() => this.AutoStart);
					}
				}
				else
				{
					// The flag is stored inverted, so AutoStart = true writes DisableAutoStart =
					// false; the comparison avoids redundant writes and notices.
					if (App.Config.DisableAutoStart != !value)
					{
						App.Config.DisableAutoStart = !value;
						NotifyChange(() => this.AutoStart);
					}
				}
			}
		}

		public bool IsServiceInstalled
		{
			get
			{
				// Runs "sc query <name>" hidden, waits for it to exit and reads its output; the
				// service counts as installed when the "SERVICE_NAME: <name>" line appears. Any
				// exception, such as sc failing to start, yields false.
				try
				{
					var serviceName = App.ServiceName;
					var args = "query " + serviceName;
					var startInfo = new System.Diagnostics.ProcessStartInfo("sc", args)
					{
						RedirectStandardOutput = true,
						CreateNoWindow = true,
						UseShellExecute = false
					};
					using (var process = System.Diagnostics.Process.Start(startInfo))
					{
						process.WaitForExit();
						var output = process.StandardOutput.ReadToEnd();
						return output.Contains($"SERVICE_NAME: {serviceName}");
					}
				}
				catch
				{
					return false;
				}
			}
		}

		public bool IsServiceNotInstalled
		{
			get { return !IsServiceInstalled; }
		}

		public bool IsServiceStarted
		{
			get
			{
				try
				{
					var serviceName = App.ServiceName;
					var args = "query " + serviceName;
					var startInfo = new System.Diagnostics.ProcessStartInfo("sc", args)
					{
						RedirectStandardOutput = true,
						CreateNoWindow = true,
						UseShellExecute = false
					};
					using (var process = System.Diagnostics.Process.Start(startInfo))
					{
						process.WaitForExit();
						var output = process.StandardOutput.ReadToEnd();
						// A running service is detected by the text RUNNING anywhere in the sc
						// output; a failed query gives false.
						return output.Contains("RUNNING");
					}
				}
				catch
				{
					return false;
				}
			}
		}

		public bool IsServiceNotStarted
		{
			get { return !IsServiceStarted; }
		}

		public bool CanStart
		{
			get { return !IsStarted; }
		}

		public bool CanStop
		{
			get { return IsStarted; }
		}

		public bool CanExit
		{
			get { return !IsStarted; }
		}

		public bool CanBackupData
		{
			get { return !IsStarted; }
		}

		public bool CanRestore
		{
			get { return !IsStarted; }
		}

		public bool CanMigrateDatabase
		{
			// Migration is offered only while the server is stopped and the database needs it.
			get { return !IsStarted && IsMigrationNeeded; }
		}

		public bool IsMigrationNeeded
		{
			get
			{
				// Once a migration has succeeded the cached false is returned without touching the
				// file again.
				if (_migrationNeededCached.HasValue)
				{
					return _migrationNeededCached.Value;
				}

				try
				{
					// With no database file there is nothing to migrate; this result is not
					// cached.
					if (!System.IO.File.Exists(App.DatabaseFile))
					{
						return false;
					}

					// Analyze database to detect if it's legacy encrypted
					var dbInfo = NeuroTrac.Helpers.DatabaseEncryptionAnalyzer.DatabaseEncryptionAnalyzer.AnalyzeDatabase(
						App.DatabaseFile, 
						SecureConfigurationManager.LEGACY_DATABASE_PASSWORD);

					// Database needs migration if it's RC4 encrypted
					if (dbInfo.EncryptionType == NeuroTrac.Helpers.DatabaseEncryptionAnalyzer.EncryptionType.RC4Encryption)
					{
						// An RC4-encrypted file or a RequiresMigration status each mark the
						// database for migration on their own.
						return true;
					}

					// Also check if it's listed as needing migration
					if (dbInfo.Status == NeuroTrac.Helpers.DatabaseEncryptionAnalyzer.DatabaseStatus.RequiresMigration)
					{
						return true;
					}

					return false;
				}
				catch (Exception)
				{
					// If we can't detect, assume no migration needed
					return false;
				}
			}
		}

		public bool CanSetAutoStart
		{
			get { return !IsStarted; }
		}

		public bool CanInstallService
		{
			get { return !IsServiceInstalled; }
		}

		public bool CanUninstallService
		{
			get { return IsServiceInstalled; }
		}

		public override void Activate()
		{
			// Without a service, the saved AutoStart setting decides whether the in-process server
			// starts at once. With a service, nothing is started; IsStarted is only synced to
			// whether the service is already running.
			if (!IsServiceInstalled)
			{
				if (this.AutoStart)
				{
					this.Start();
				}
			}
			else
			{
				this.IsStarted = IsServiceStarted;
			}
		}

		public override bool CanClose()
		{
			// A forced close after service install/uninstall, or an application restart, skips the
			// exit prompt.
			if (this._forceClose || FrameworkApplication.IsRestarting) return true;

			return NeuroTrac.Framework.Show.Confirmation("ConfirmExit");
		}

		public void Start()
		{
			if (IsServiceInstalled)
			{
				// On the service path the start is only requested when not already started;
				// IsStarted flips later in StartService's success callback.
				if (!this.IsStarted)
				{
					this.StartService();
				}
			}
			else
			{
				try
				{
					server.Start(App.Config.PortNumber);
					this.IsStarted = true;
					this.NotifyChange(() => this.PortNumber);
				}
				catch (NeuroTrac.DatabaseKeyMismatchException dbEx)
				{
					// Database key mismatch - show recovery dialog in restore-only mode
					if (dbEx.IsPasswordRelated)
					{
						if (NeuroTrac.Framework.Show.Confirmation("DatabaseKeyMismatchRecoverMasterKey", "\n\n" + dbEx.Message))
						{
							var recoveryModel = new RecoveryKeyViewModel { Mode = RecoveryKeyMode.RestoreOnly };

							// Only a confirmed restore (a true result) restarts the application so
							// the recovered key is loaded. Cancelling leaves the server stopped,
							// because IsStarted was never set.
							if (NeuroTrac.Framework.Show.Window<bool>(recoveryModel) == true)
							{
								ProcessHelper.RestartApplication();
							}
						}
					}
					else
					{
						// Other database issues - don't show restore dialog
						NeuroTrac.Framework.Show.Error("ErrorStartingServerDatabaseCorrupted", dbEx.Message);
					}
				}
				catch (Exception)
				{
					// Any other start failure leaves IsStarted false and shows a generic error.
					NeuroTrac.Framework.Show.Error("ErrorStartingServer");
				}
			}
		}

		public void Stop()
		{
			// Mirrors Start: the service is only asked to stop when IsStarted is true, while the
			// in-process server is stopped unconditionally.
			if (IsServiceInstalled)
			{
				if (this.IsStarted)
				{
					this.StopService();
				}
			}
			else
			{
				server.Stop();
				this.IsStarted = false;
			}
		}

		public void BackupData()
		{
			string filePath = NeuroTrac.Framework.Show.SaveFileDialog(BackupHelper.CreateFileName(), ".zip", "ZIP Files|*.zip");
			// A null path means the save dialog was cancelled.
			if (filePath != null)
			{
				BackupHelper.Backup(filePath, App.DataPath);
				NeuroTrac.Framework.Show.Notice("BackupComplete");
			}
		}

		public void Restore()
		{
			// The user confirms before choosing a file; a cancelled open dialog returns null and
			// nothing is restored.
			if (NeuroTrac.Framework.Show.Confirmation("ConfirmRestore"))
			{
				string filePath = NeuroTrac.Framework.Show.OpenFileDialog(null, "ZIP Files|*.zip");
				if (filePath != null)
				{
					BackupHelper.Restore(filePath, App.DataPath);
					NeuroTrac.Framework.Show.Notice("RestoreCompleteServer");
				}
			}
		}

		public void Exit()
		{
			Close();
		}

		public void CheckForUpdates()
		{
			NeuroTrac.Framework.Show.Window(new CheckForUpdatesViewModel());
		}

		public void ShowAbout()
		{
			NeuroTrac.Framework.Show.Window(new AboutViewModel());
		}

		public void BackupMasterKey()
		{
			NeuroTrac.Framework.Show.Window<bool>(new RecoveryKeyViewModel { Mode = RecoveryKeyMode.BackupOnly });
		}

		public void RestoreMasterKey()
		{
			// The application restarts only when the recovery dialog reports a successful restore.
			if (NeuroTrac.Framework.Show.Window<bool>(new RecoveryKeyViewModel { Mode = RecoveryKeyMode.RestoreOnly }) == true)
			{
				ProcessHelper.RestartApplication();
			}
		}

		public void InstallService()
		{
			// On success the window closes through _forceClose, so the exit confirmation does not
			// appear. On failure the window stays open with an error.
			WindowsServiceHelpers.InstallService(
				onSuccess: () =>
				{
					NeuroTrac.Framework.Show.Notice("ServiceInstalledSuccessfullyProgramWillClose");
					_forceClose = true;
					Close();
				},
				onError: errorMessage => NeuroTrac.Framework.Show.Error("ServiceInstallationFailed: {0}", errorMessage));
		}

		public void UninstallService()
		{
			WindowsServiceHelpers.UninstallService(
				onSuccess: () =>
				{
					NeuroTrac.Framework.Show.Notice("ServiceUninstalledSuccessfullyProgramWillClose");
					_forceClose = true;
					Close();
				},
				onError: errorMessage => NeuroTrac.Framework.Show.Error("ServiceUninstallationFailed: {0}", errorMessage));
		}

		public void StartService()
		{
			// IsStarted changes only in the success callback, so a failed start or stop leaves the
			// previous state.
			WindowsServiceHelpers.StartService(
				onSuccess: () => IsStarted = true,
				onError: errorMessage => NeuroTrac.Framework.Show.Error("ServiceStartFailed: {0}", errorMessage));
		}

		public void StopService()
		{
			WindowsServiceHelpers.StopService(
				onSuccess: () => IsStarted = false,
				onError: errorMessage => NeuroTrac.Framework.Show.Error("ServiceStopFailed: {0}", errorMessage));
		}

		public void UpdateServiceStartMode(string startMode)
		{
			WindowsServiceHelpers.UpdateServiceStartMode(
				startMode: startMode,
				onSuccess: () => { },
				onError: errorMessage => NeuroTrac.Framework.Show.Error("ServiceStartModeUpdateFailed: {0}", errorMessage));
		}

		/// <summary>
		/// Runs as async void with its own try/catch, so errors from stopping or migrating end in
		/// the outer catch instead of escaping. Order: confirm, note whether running, stop, migrate
		/// on a background thread, mark done, then restart if it had been running.
		/// </summary>
		public async void MigrateOldDatabaseFormat()
		{
			if (!NeuroTrac.Framework.Show.Confirmation("MigrateOldDatabaseFormatConfirmation"))
				return;

			// Save was started state
			bool wasStarted = IsStarted;

			try
			{
				NeuroTrac.Framework.Show.Notice("MigrateOldDatabaseFormatInProgress");

				// Stop application or server
				if (wasStarted)
				{
					// Stop runs off the UI thread before the migration opens the database.
					await System.Threading.Tasks.Task.Run(() => Stop());
					// Wait 500ms to ensure exclusive connections are released before migration
					await System.Threading.Tasks.Task.Delay(500);
				}

				// Perform migration in background
				bool migrationResult = await System.Threading.Tasks.Task.Run(() =>
				{
					try
					{
						// Check if database exists and needs migration
						var dbInfo = NeuroTrac.Helpers.DatabaseEncryptionAnalyzer.DatabaseEncryptionAnalyzer.AnalyzeDatabase(
							App.DatabaseFile, 
							SecureConfigurationManager.LEGACY_DATABASE_PASSWORD);

						// Unlike IsMigrationNeeded, only RC4 counts here. Any other type throws,
						// and the outer catch reports its message.
						if (dbInfo.EncryptionType != NeuroTrac.Helpers.DatabaseEncryptionAnalyzer.EncryptionType.RC4Encryption)
						{
							throw new System.InvalidOperationException("Database does not appear to be in legacy RC4 format. Migration is not needed.");
						}

						// Use the user provided Master Key for new encryption
						string newPassword = NeuroTrac.DatabaseHelper.DatabasePassword;

						NeuroTrac.Helpers.DatabaseMigrator.Migrate(
							App.DatabaseFile, 
							SecureConfigurationManager.LEGACY_DATABASE_PASSWORD, 
							newPassword,
							onProgress: (msg) => { });

						return true;
					}
					catch (Exception)
					{
						// Rethrown so that awaiting this task surfaces the failure to the outer
						// catch.
						throw;
					}
				});

				// Update state in UI thread
				NeuroTrac.Execute.OnUIThread(() =>
				{
					// Caching false stops further file analysis and disables the migrate command;
					// it runs on the UI thread because the notices drive bindings.
					_migrationNeededCached = false;
					NotifyChange(() => this.IsMigrationNeeded);
					NotifyChange(() => this.CanMigrateDatabase);
				});

				// Restart application or server
				if (wasStarted && migrationResult)
				{
					// The restart is started without being awaited, so the method returns before
					// it finishes. The success notice is shown only after the server or service
					// has been started again, and start errors are shown on the UI thread.
					System.Threading.Tasks.Task.Run(async () =>
					{
						try
						{
							if (!IsServiceInstalled)
							{
								server.Start(App.Config.PortNumber);
								await System.Threading.Tasks.Task.Delay(100); // Small delay to ensure server startup is registered
								NeuroTrac.Execute.OnUIThread(() =>
								{
									this.IsStarted = true;
									this.NotifyChange(() => this.PortNumber);
								});

								// Notify success after server has been restarted
								NeuroTrac.Execute.OnUIThread(() => NeuroTrac.Framework.Show.Notice("MigrateOldDatabaseFormatSuccess"));
							}
							else
							{
								StartService();
								// Notify success after service has been restarted
								NeuroTrac.Execute.OnUIThread(() => NeuroTrac.Framework.Show.Notice("MigrateOldDatabaseFormatSuccess"));
							}
						}
						catch (Exception ex)
						{
							NeuroTrac.Execute.OnUIThread(() => NeuroTrac.Framework.Show.Error("ErrorStartingServer", ex.Message));
						}
					});
				}
				else if (migrationResult)
				{
					// If the server was not running before, success is reported right away with
					// nothing to restart.
					NeuroTrac.Framework.Show.Notice("MigrateOldDatabaseFormatSuccess");
				}
			}
			catch (Exception ex)
			{
				NeuroTrac.Framework.Show.Error("MigrateOldDatabaseFormatError", ex.Message);
				// Try to restart in case of error, if it was running before
				if (wasStarted && !IsServiceInstalled)
				{
					try { Start(); } catch { }
				}
			}
		}

		private Server server;

		/// <summary>
		/// Stops any previous server before replacing it and empties the client list, so clients
		/// from an old instance do not linger. The connect and disconnect events add and remove
		/// e.Result in Clients.
		/// </summary>
		private void CreateServer()
		{
			Clients.Clear();

			if (server != null)
			{
				server.Stop();
			}

			server = new Server();
			server.ClientConnected += (s, e) => Clients.Add(e.Result);
			server.ClientDisconnected += (s, e) => Clients.Remove(e.Result);
		}

		#endregion
	}
}
