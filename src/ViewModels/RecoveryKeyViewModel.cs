/*
 * Dialog model for backing up and restoring the master key through a PIN-protected recovery file.
 * Mode chooses which sections, title and info text show, and its setter re-announces every
 * property derived from it. CreateRecoveryKey asks for a PIN twice and a save path, exports the
 * 32-byte master key and writes it through RecoveryKeyManager. RestoreRecoveryKey reads a file
 * with a PIN, stores the recovered key in the Windows Credential Manager, resets
 * SecureConfigurationManager and closes with true, which MainViewModel treats as the signal to
 * restart. Each operation sets IsLoading while running and reports through StatusMessage and a
 * message box, with English fallbacks when a translation is null.
 */
using System;
using System.IO;

using System.Windows;
using NeuroTrac.Framework;
using NeuroTracServer.Views;

namespace NeuroTracServer.ViewModels
{
    public class RecoveryKeyViewModel : WindowViewModel<bool>
    {
        private string _statusMessage;
        private bool _isLoading;
        private bool _hasValidMasterKey;
        /// <summary>
        /// Callers set Mode in an object initializer, which runs after the constructor, so this
        /// default applies only when no mode is given.
        /// </summary>
        private RecoveryKeyMode _mode = RecoveryKeyMode.BackupOnly; // Backup only mode (for MainWindow)

        public RecoveryKeyViewModel()
        {
            // Checked once at construction; CreateRecoveryKey checks again just before exporting,
            // because the state can change while the dialog is open.
            HasValidMasterKey = NeuroTrac.SecureConfigurationManager.IsInitialized();
            if (HasValidMasterKey)
            {
                StatusMessage = NeuroTrac.Localization.Translate.String("RecoveryKeyReady") ?? "Recovery key system is ready.";
            }
            else
            {
                StatusMessage = NeuroTrac.Localization.Translate.String("MasterKeyNotInitialized") ?? "Master Key is not initialized. Initialize the application first.";
            }
        }

        public string StatusMessage
        {
            get { return _statusMessage; }
            set
            {
                if (_statusMessage != value)
                {
                    _statusMessage = value;
                    NotifyChange(() => this.StatusMessage);
                }
            }
        }

        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    NotifyChange(() => this.IsLoading);
                }
            }
        }

        public bool HasValidMasterKey
        {
            get { return _hasValidMasterKey; }
            set
            {
                if (_hasValidMasterKey != value)
                {
                    _hasValidMasterKey = value;
                    NotifyChange(() => this.HasValidMasterKey);
                }
            }
        }

        public RecoveryKeyMode Mode
        {
            get { return _mode; }
            set
            {
                if (_mode != value)
                {
                    _mode = value;
                    NotifyChange(() => this.Mode);
                    // These five properties are computed from Mode, so each must be re-raised for
                    // the view to switch layout.
                    NotifyChange(() => this.IsBackupVisible);
                    NotifyChange(() => this.IsRestoreVisible);
                    NotifyChange(() => this.IsHeaderVisible);
                    NotifyChange(() => this.DialogTitle);
                    NotifyChange(() => this.DialogInfo);
                }
            }
        }

        /// <summary>Returns true if backup mode (Backup + Restore)</summary>
        public bool IsBackupVisible
        {
            // BackupOnly shows backup and header, RestoreOnly shows only restore with no header,
            // and Full shows both sections plus the header.
            get { return Mode == RecoveryKeyMode.BackupOnly || Mode == RecoveryKeyMode.Full; }
        }

        /// <summary>Returns true if restore mode</summary>
        public bool IsRestoreVisible
        {
            get { return Mode == RecoveryKeyMode.RestoreOnly || Mode == RecoveryKeyMode.Full; }
        }

        /// <summary>Returns true if header should be shown</summary>
        public bool IsHeaderVisible
        {
            get { return Mode != RecoveryKeyMode.RestoreOnly; }
        }

        /// <summary>Dynamic title based on mode</summary>
        public string DialogTitle
        {
            get
            {
                switch (Mode)
                {
                    case RecoveryKeyMode.BackupOnly:
                        return NeuroTrac.Localization.Translate.String("BackupMasterKey") ?? "Backup Master Key";
                    case RecoveryKeyMode.RestoreOnly:
                        return NeuroTrac.Localization.Translate.String("RestoreMasterKey") ?? "Restore Master Key";
                    // Full, and any other mode value, falls to the general recovery title.
                    default:
                        return NeuroTrac.Localization.Translate.String("MasterKeyRecovery") ?? "Master Key Recovery";
                }
            }
        }

        /// <summary>Dynamic info text based on mode</summary>
        public string DialogInfo
        {
            get
            {
                switch (Mode)
                {
                    case RecoveryKeyMode.BackupOnly:
                        return NeuroTrac.Localization.Translate.String("BackupMasterKeyInfo") ??
                            "Create a secure backup of your Master Key. This backup can be used to restore database access in case of emergency.";
                    case RecoveryKeyMode.RestoreOnly:
                        return NeuroTrac.Localization.Translate.String("RestoreMasterKeyInfo") ??
                            "Restore your Master Key from a previously created backup file.";
                    default:
                        return NeuroTrac.Localization.Translate.String("RecoveryKeyInfo") ??
                            "Manage your Master Key recovery backup. This is essential for accessing your database in case of emergency.";
                }
            }
        }

        /// <summary>
        /// Creates a recovery key from the current Master Key in Windows Credential Manager.
        /// </summary>
        public void CreateRecoveryKey()
        {
            // Warns and returns before IsLoading is touched, so no loading state flickers.
            if (!HasValidMasterKey)
            {
                NeuroTrac.Framework.Show.Warning("MasterKeyNotInitialized");
                return;
            }

            try
            {
                IsLoading = true;
                StatusMessage = NeuroTrac.Localization.Translate.String("CreatingRecoveryKey") ?? "Creating recovery key...";

                // Creation asks for the PIN with confirmation, while restore asks only once.
                string recoveryPIN = PromptForPIN("EnterPINForRecoveryKey", "CreateRecoveryKeyTitle", requireConfirmation: true);

                if (string.IsNullOrEmpty(recoveryPIN))
                {
                    StatusMessage = NeuroTrac.Localization.Translate.String("RecoveryCancelled") ?? "Recovery key creation cancelled.";
                    return;
                }

                // A whitespace-only PIN is treated as a cancel. The trimmed PIN protects the file,
                // and RestoreRecoveryKey trims the same way, so surrounding spaces typed on either
                // side still match.
                recoveryPIN = recoveryPIN.Trim();
                if (string.IsNullOrEmpty(recoveryPIN))
                {
                    StatusMessage = NeuroTrac.Localization.Translate.String("RecoveryCancelled") ?? "Recovery key creation cancelled.";
                    return;
                }

                // Suggests a name from the local date, such as RecoveryKey_ followed by
                // yyyy-MM-dd.
                string dateStr = DateTime.Now.ToString("yyyy-MM-dd");
                string suggestedFileName = $"RecoveryKey_{dateStr}";

                string filePath = NeuroTrac.Framework.Show.SaveFileDialog(
                    suggestedFileName,
                    ".ntrk",
                    "Recovery Key Files (*.ntrk)|*.ntrk|All Files (*.*)|*.*");

                if (string.IsNullOrEmpty(filePath))
                {
                    StatusMessage = NeuroTrac.Localization.Translate.String("RecoveryCancelled") ?? "Recovery key creation cancelled.";
                    return;
                }

                if (!NeuroTrac.SecureConfigurationManager.IsInitialized())
                {
                    // Clears the cached flag so bindings reflect that the key disappeared after
                    // the dialog opened.
                    HasValidMasterKey = false;
                    StatusMessage = NeuroTrac.Localization.Translate.String("MasterKeyNotInitialized") ?? "Master Key is not initialized. Initialize the application first.";
                    NeuroTrac.Framework.Show.Warning("MasterKeyNotInitialized");
                    return;
                }
                if (!NeuroTrac.SecureConfigurationManager.TryExportMasterKeyForBackup(out byte[] masterKey))
                {
                    StatusMessage = NeuroTrac.Localization.Translate.String("MasterKeyNotFound") ?? "Master Key not found.";
                    NeuroTrac.Framework.Show.Warning("MasterKeyNotFound");
                    return;
                }

                // Any exported key that is not exactly 32 bytes stops here and no file is written.
                if (masterKey.Length != 32)
                {
                    StatusMessage = NeuroTrac.Localization.Translate.String("MasterKeyMustBe32Bytes") ?? "Master Key must be 32 bytes";
                    NeuroTrac.Framework.Show.Warning("MasterKeyMustBe32Bytes");
                    return;
                }

                NeuroTrac.RecoveryKeyManager.CreateRecoveryKey(
                    masterKey,
                    recoveryPIN,
                    filePath);

                StatusMessage = string.Format(
                    NeuroTrac.Localization.Translate.String("RecoveryKeyCreatedSuccessfully") ?? "Recovery key created successfully at: {0}",
                    filePath);

                NeuroTrac.Framework.Show.Notice("RecoveryKeyCreatedSuccessfully", filePath);
            }
            catch (ArgumentException ex)
            {
                // ArgumentException messages are shown as they are, without the translated prefix
                // used for other failures.
                StatusMessage = "Error: " + ex.Message;
                NeuroTrac.Framework.Show.Warning(ex.Message);
            }
            catch (Exception ex)
            {
                string errorMsg = NeuroTrac.Localization.Translate.String("ErrorFailedToCreateRecoveryKey") ?? "Failed to create recovery key";
                StatusMessage = "Error: " + errorMsg;
                NeuroTrac.Framework.Show.Warning(errorMsg + ": " + ex.Message);
            }
            finally
            {
                // Runs on every exit, including the early cancel returns, so the loading state is
                // always cleared.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Restores the Master Key from a recovery key file.
        /// </summary>
        public void RestoreRecoveryKey()
        {
            try
            {
                IsLoading = true;
                StatusMessage = NeuroTrac.Localization.Translate.String("RestoringRecoveryKey") ?? "Restoring recovery key...";

                // The open dialog starts in the user's Desktop folder.
                string filePath = NeuroTrac.Framework.Show.OpenFileDialog(
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    "Recovery Key Files (*.ntrk)|*.ntrk|All Files (*.*)|*.*");

                if (string.IsNullOrEmpty(filePath))
                {
                    StatusMessage = NeuroTrac.Localization.Translate.String("RecoveryCancelled") ?? "Recovery key restoration cancelled.";
                    return;
                }

                string recoveryPIN = PromptForPIN("EnterPINForRecoveryRestore", "RestoreRecoveryKeyTitle");
                if (string.IsNullOrEmpty(recoveryPIN))
                {
                    StatusMessage = NeuroTrac.Localization.Translate.String("RecoveryCancelled") ?? "Recovery key restoration cancelled.";
                    return;
                }

                recoveryPIN = recoveryPIN.Trim();
                if (string.IsNullOrEmpty(recoveryPIN))
                {
                    StatusMessage = NeuroTrac.Localization.Translate.String("RecoveryCancelled") ?? "Recovery key restoration cancelled.";
                    return;
                }

                // A CryptographicException from recovery is reported as an invalid PIN or
                // corrupted file, and a missing file as file not found.
                byte[] recoveredMasterKey = NeuroTrac.RecoveryKeyManager.RecoverMasterKey(
                    filePath,
                    recoveryPIN);
                // Store in Credential Manager so the Server can initialize DB
                NeuroTrac.WindowsCredentialManager.StoreMasterKey(recoveredMasterKey);

                // Reset initialization so the server can reload the Master Key
                NeuroTrac.SecureConfigurationManager.Reset();

                StatusMessage = NeuroTrac.Localization.Translate.String("RecoveryKeyRestoredSuccessfully") ?? "Master Key restored successfully from recovery file.";

                NeuroTrac.Framework.Show.Notice("RecoveryKeyRestoredSuccessfully");
                // Only this success path closes with true; every failure keeps the dialog open for
                // another try.
                Close(true);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                StatusMessage = NeuroTrac.Localization.Translate.String("InvalidPINOrCorruptedFile") ?? "Invalid PIN or corrupted recovery file.";
                NeuroTrac.Framework.Show.Warning("InvalidPINOrCorruptedFile");
            }
            catch (FileNotFoundException)
            {
                StatusMessage = NeuroTrac.Localization.Translate.String("RecoveryFileNotFound") ?? "Recovery file not found.";
                NeuroTrac.Framework.Show.Warning("RecoveryFileNotFound");
            }
            catch (Exception ex)
            {
                string errorMsg = NeuroTrac.Localization.Translate.String("ErrorFailedToRestoreRecoveryKey") ?? "Failed to restore recovery key";
                StatusMessage = "Error: " + errorMsg;
                NeuroTrac.Framework.Show.Warning(errorMsg + ": " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        private string PromptForPIN(string translationKey, string titleKey, bool requireConfirmation = false)
        {
            string promptMessage = NeuroTrac.Localization.Translate.String(translationKey)
				?? "Enter PIN (4-12 characters):";
            // A missing title translation shows the key itself, while the prompt falls back to the
            // English PIN text.
            string title = NeuroTrac.Localization.Translate.String(titleKey) ?? titleKey;

            var pinDialog = new PinInputDialog(title, promptMessage, requireConfirmation);
            pinDialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;

            // Returns null when the PIN dialog is cancelled, which both callers treat as a cancel.
            return pinDialog.ShowDialog() == true ? pinDialog.PIN : null;
        }

        public override void Cancel()
        {
            // Closes without passing true, so callers that check for a true result take no action.
            Close();
        }

        public override void Close()
        {
            NeuroTrac.Framework.Show.Close(this);
        }
    }
}
