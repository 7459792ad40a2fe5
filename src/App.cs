using System;
using System.IO;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media.Animation;

using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using Microsoft.Win32;
using Ionic.Zip;

/// <summary>
/// Virtonex - Launcher & Updater
/// </summary>

namespace Virtonex
{
	public partial class App : Application
	{
		/// <summary>
		/// Updater delegate
		/// </summary>
		public delegate void UpdateTaskDelegate();

		#region Private fields

		private const string REGISTRY_ROOT_KEY = "HKEY_CURRENT_USER\\SOFTWARE\\ZalreTix LLC\\Virtonex";
		private const string REGISTRY_ROOT_KEY_DEV = "HKEY_CURRENT_USER\\SOFTWARE\\ZalreTix LLC\\VirtonexDev";
        /// <summary>
        /// Picks, in Initialize, between the two registry roots and the two remote folders.
        /// </summary>
        private bool _isDevVersion = true;

		private string _registryRoot = string.Empty;
		private string _remoteFilesRoot = string.Empty;

		private string _installerPath = "";
		private string _launcherPath = "";
		private string _clientPath = "";

		private string _downloadedLauncherArchiveFilePath = string.Empty;
		private string _downloadedClientArchiveFilePath = string.Empty;

		/// <summary>
		/// OnActivated runs every time the application gains focus, so this flag keeps the window
		/// handler from being subscribed more than once.
		/// </summary>
		private bool _activated = false;
		private MainWindow _mainWindow;

		private Version _currentInstallerVersion;
		private Version _currentLauncherVersion;
		private Version _currentClientVersion;

		private Version _remoteLauncherVersion;
		private Version _remoteClientVersion;

		/// <summary>
		/// Shared by UpdateProcess, InstallUpdateFiles and DownloadGameCompletedCallback: it picks
		/// which zip path and install folder are used, and its reset to None tells UpdateProcess
		/// that the current update has finished or failed.
		/// </summary>
		private UpdateTarget _updateTarget = UpdateTarget.None;

		#endregion //Private fields

		#region Loading

		/// <summary>
		/// Activated
		/// </summary>
		/// <param name="e">event</param>
		protected override void OnActivated(EventArgs e)
		{
			base.OnActivated(e);

			if (!_activated)
			{
				MainWindow.Activated += OnMainWindowFirstActivated;

				_activated = true;
			}
		}

		/// <summary>
		/// On main window activated
		/// </summary>
		/// <param name="sender">sender</param>
		/// <param name="args">args</param>
		private void OnMainWindowFirstActivated(object sender, EventArgs args)
		{
			// Unsubscribing makes the update check run only on the first activation; if the sender
			// is not a MainWindow, the cast yields null.
			MainWindow.Activated -= OnMainWindowFirstActivated;
			_mainWindow = sender as MainWindow;

			// Queued at Background priority, so the check runs only after the dispatcher has
			// handled pending higher-priority work for the newly shown window.
			Dispatcher.BeginInvoke(DispatcherPriority.Background, new UpdateTaskDelegate(CheckUpdatesProcess));
		}

		/// <summary>
		/// Initialization of client (launcher) is run
		/// </summary>
		private void StartLauncher()
		{
			_mainWindow.SetLabelText("starting launcher");
			_mainWindow.SetProgressVisible(false);
			_mainWindow.SetProgress(0);

			// The executable is resolved under the launcherPath registry value, and the working
			// directory is set to that folder so the launcher resolves relative paths there.
			ProcessStartInfo launcherInfo = new ProcessStartInfo(Path.Combine(_launcherPath, "VirtonexLauncher.exe"));
			launcherInfo.WorkingDirectory = _launcherPath;

            Process.Start(launcherInfo);
		}

		#endregion //Loading

		#region Updater

		/// <summary>
		/// Process of checking for updates
		/// </summary>
		private async void CheckUpdatesProcess()
		{
			Initialize();

            _remoteLauncherVersion = GetVersionFromServer(Path.Combine(_remoteFilesRoot, "launcher", "version.conf"));
            _remoteClientVersion = GetVersionFromServer(Path.Combine(_remoteFilesRoot, "client", "version.conf"));

			bool needUpdateLauncher = false;
			bool needUpdateClient = false;

			// GetVersionFromServer has already shown the error, so the app closes without updating
			// or starting anything.
			if (_remoteLauncherVersion == null || _remoteClientVersion == null)
			{
				WaitAndClose(); //cannot get remote versions
				return;
			}

			if (_remoteLauncherVersion > _currentLauncherVersion)
			{
				needUpdateLauncher = true;
			}

			if (_remoteClientVersion > _currentClientVersion)
			{
				needUpdateClient = true;
			}

			if (!needUpdateClient && !needUpdateLauncher)
			{
				StartLauncher(); //all is up-to-date
				WaitAndClose();
				return;
			}

			// Awaited so that the launcher starts only after every requested update has finished
			// or failed.
			await UpdateProcess(needUpdateLauncher, needUpdateClient); //process updates
			StartLauncher();
			WaitAndClose();
		}

		/// <summary>
		/// Initialization
		/// </summary>
		private void Initialize()
		{
            _mainWindow.SetLabelText("check for updates");
			_mainWindow.SetProgressVisible(false);
			_mainWindow.SetProgress(0);

			//initialize registry and remote server roots
			if (_isDevVersion)
			{
				_registryRoot = REGISTRY_ROOT_KEY_DEV;
				_remoteFilesRoot = "https://updates.example/files/dev/";
			}
			else
			{
				_registryRoot = REGISTRY_ROOT_KEY;
				_remoteFilesRoot = "https://updates.example/files/public/";
			}

			ServicePointManager.Expect100Continue = true;
			// Set process-wide before any WebClient request is made, so both the version checks
			// and the downloads use TLS 1.2.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

			// Both archives are placed in the current working directory, which UpdateProcess
			// clears before and after updating.
			_downloadedLauncherArchiveFilePath = Path.Combine(Directory.GetCurrentDirectory(), "DownloadedLauncherUpdate.zip");
			_downloadedClientArchiveFilePath = Path.Combine(Directory.GetCurrentDirectory(), "DownloadedClientUpdate.zip");

			//get paths from regisrty
			string installerVersionString = Registry.GetValue(_registryRoot, "installerVersion", "") as string;
			// A missing or empty installerVersion counts as a first run; after seeding the
			// defaults, Initialize calls itself again so the fields below are read from the values
			// just written.
			if (string.IsNullOrEmpty(installerVersionString))
			{
				CreateDefaultRegistryKeysAndDirectories();  //for first time
				Initialize();
				return;
			}

			//if OK
			string launcherVersionString = Registry.GetValue(_registryRoot, "launcherVersion", "") as string;
            string clientVersionString = Registry.GetValue(_registryRoot, "clientVersion", "") as string;

			_currentInstallerVersion = new Version(installerVersionString);
			_currentLauncherVersion = new Version(launcherVersionString);
            _currentClientVersion = new Version(clientVersionString);

            _installerPath = Registry.GetValue(_registryRoot, "installerPath", "") as string;
			_launcherPath = Registry.GetValue(_registryRoot, "launcherPath", "") as string;
			_clientPath = Registry.GetValue(_registryRoot, "clientPath", "") as string;
        }

		/// <summary>
		/// Create registry keys for first time
		/// </summary>
		private void CreateDefaultRegistryKeysAndDirectories()
		{
			//fill registry keys
			Registry.SetValue(_registryRoot, "installerVersion", "0.0.0.0", RegistryValueKind.String);
			// Seeding with zero versions makes any remote version compare greater, so the first
			// run installs both components.
			Registry.SetValue(_registryRoot, "launcherVersion", "0.0.0.0", RegistryValueKind.String);
			Registry.SetValue(_registryRoot, "clientVersion", "0.0.0.0", RegistryValueKind.String);

			//create directories
			var installerDirectory = Directory.GetCurrentDirectory();
			var launcherDirectory = Path.Combine(installerDirectory, "VirtonexLauncher");
			var clientDirectory = Path.Combine(installerDirectory, "VirtonexClient");

			// CreateDirectory does nothing if the folder already exists.
			Directory.CreateDirectory(launcherDirectory);
			Directory.CreateDirectory(clientDirectory);

			Registry.SetValue(_registryRoot, "installerPath", installerDirectory, RegistryValueKind.String);
			Registry.SetValue(_registryRoot, "launcherPath", launcherDirectory, RegistryValueKind.String);
			Registry.SetValue(_registryRoot, "clientPath", clientDirectory, RegistryValueKind.String);
		}

		/// <summary>
		/// Whole process of update
		/// </summary>
		/// <returns>task</returns>
		private async Task UpdateProcess(bool needUpdateLauncher, bool needUpdateClient)
		{
			//count and delete zip if any
			int totalUpdatesCount = 0;
			int currentUpdateNumber = 0;
			// The count feeds the label; with both updates needed, it shows "updates 1 / 2" and
			// then "updates 2 / 2".
			if (needUpdateLauncher) ++totalUpdatesCount;
			if (needUpdateClient) ++totalUpdatesCount;

			// Removes leftover archives from an earlier run before any new download starts.
			if (File.Exists(_downloadedLauncherArchiveFilePath)) File.Delete(_downloadedLauncherArchiveFilePath);
			if (File.Exists(_downloadedClientArchiveFilePath)) File.Delete(_downloadedClientArchiveFilePath);

			//double function patching
			_updateTarget = UpdateTarget.None;

			if (needUpdateLauncher) //for single launcher update
			{
                _mainWindow.SetLabelText("updates " + (++currentUpdateNumber) + " / " + totalUpdatesCount);
                _mainWindow.SetProgressVisible(true);
                _mainWindow.SetProgress(0);

                // Must be set before InstallUpdateFiles, which reads it to choose the download
                // path.
                _updateTarget = UpdateTarget.Launcher;

                InstallUpdateFiles(_launcherPath, Path.Combine(_remoteFilesRoot, "launcher", "VirtonexLauncher.zip"));
				// Task.Delay frees the UI thread between checks; WebClient raises its completion
				// event through the caller's synchronization context, here the dispatcher, so the
				// callback can run and reset _updateTarget.
				while (_updateTarget != UpdateTarget.None)
				{
					await Task.Delay(1000);
				}
			}

			if (needUpdateClient) //for client update
			{
                _mainWindow.SetLabelText("updates " + (++currentUpdateNumber) + " / " + totalUpdatesCount);
                _mainWindow.SetProgressVisible(true);
                _mainWindow.SetProgress(0);

                _updateTarget = UpdateTarget.Client;

                InstallUpdateFiles(_clientPath, Path.Combine(_remoteFilesRoot, "client", "VirtonexClient.zip"));
				while (_updateTarget != UpdateTarget.None)
				{
					await Task.Delay(1000);
				}
			}

            _mainWindow.SetLabelText("clearing garbage");

            //clear garbage
            if (File.Exists(_downloadedLauncherArchiveFilePath)) File.Delete(_downloadedLauncherArchiveFilePath);
			if (File.Exists(_downloadedClientArchiveFilePath)) File.Delete(_downloadedClientArchiveFilePath);

			await Task.Delay(500);
		}

		/// <summary>
		/// Get version file from server
		/// </summary>
		/// <param name="pathToRemoteVersionFile">path to remote file</param>
		/// <returns>version</returns>
		private Version GetVersionFromServer(string pathToRemoteVersionFile)
		{
			try
			{
				var client = new WebClient();
				// The response body is parsed as a Version; a network failure or unparsable text
				// is caught, shown to the user and turned into null.
				return new Version(client.DownloadString(pathToRemoteVersionFile));
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error checking for updates: " + ex);
				return null;
			}
		}

		/// <summary>
		/// Wait 1 sec and close app
		/// </summary>
		private async void WaitAndClose()
		{
			await Task.Delay(1000);
			// Exits with code 0 whatever the outcome; a launcher started by Process.Start is a
			// separate process and keeps running.
			Environment.Exit(0);
		}

		/// <summary>
		/// Install update files
		/// </summary>
		/// <param name="targetInstallDirectory">installation dir</param>
		/// <param name="remoteFilePath">downloaded file</param>
		private void InstallUpdateFiles(string targetInstallDirectory, string remoteFilePath)
		{
			Console.WriteLine("Start install to " + targetInstallDirectory);
			try
			{
				var webClient = new WebClient();
				// Both handlers are attached before the download starts, so no progress or
				// completion event is missed.
				webClient.DownloadFileCompleted += DownloadGameCompletedCallback;
				webClient.DownloadProgressChanged += WebClient_DownloadProgressChanged;

                _mainWindow.SetProgressVisible(true);
                _mainWindow.SetProgress(0);

                // The destination file follows _updateTarget, so the completion callback can find
                // the archive at the matching field's path.
                switch (_updateTarget)
				{
				case UpdateTarget.Launcher:
					webClient.DownloadFileAsync(new Uri(remoteFilePath), _downloadedLauncherArchiveFilePath);
					break;
				case UpdateTarget.Client:
					webClient.DownloadFileAsync(new Uri(remoteFilePath), _downloadedClientArchiveFilePath);
					break;
                default:
					webClient.DownloadFileAsync(new Uri(remoteFilePath), "NonCongigured");
					break;
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error installing files: " + ex);
				// Resetting on a synchronous failure ends the polling loop in UpdateProcess;
				// without it that loop would never finish.
				_updateTarget = UpdateTarget.None;
            }
		}

        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // The download fills only the first half of the bar: 60% downloaded shows as 30.
            _mainWindow.SetProgress(e.ProgressPercentage / 2.0f);
        }

		/// <summary>
		/// Extract downloaded archive to destination directory
		/// </summary>
		/// <param name="sender">sender</param>
		/// <param name="e">AsyncCompletedEventArgs</param>
		private async void DownloadGameCompletedCallback(object sender, AsyncCompletedEventArgs e)
		{
			try
			{
				// Uses the same _updateTarget value that chose the download path, so it reads the
				// archive that was just written.
				switch (_updateTarget)
				{
				case UpdateTarget.Launcher:
					using (var zip = ZipFile.Read(_downloadedLauncherArchiveFilePath, new ReadOptions()))
					{
						zip.AlternateEncoding = Encoding.UTF8;
						zip.AlternateEncodingUsage = ZipOption.AsNecessary;
						zip.ExtractProgress += Zip_ExtractProgress;
						// Emptying the folder first means files dropped from the new archive do
						// not linger beside the fresh ones.
						ClearDirectory(_launcherPath);
						// Extraction runs on a worker thread, and the zip stays open until it
						// finishes; the progress handler reaches the bar through
						// MainWindow.SetProgress, which marshals to the UI thread.
						await Task.Run(() => zip.ExtractAll(_launcherPath, ExtractExistingFileAction.OverwriteSilently));
					}
					// The new version is recorded only after extraction succeeds; if reading or
					// extracting throws, the old version stays in the registry, so the next run
					// tries again.
					Registry.SetValue(_registryRoot, "launcherVersion", _remoteLauncherVersion.ToString(), RegistryValueKind.String);
					break;
				case UpdateTarget.Client:
					using (var zip = ZipFile.Read(_downloadedClientArchiveFilePath, new ReadOptions()))
					{
						zip.AlternateEncoding = Encoding.UTF8;
						zip.AlternateEncodingUsage = ZipOption.AsNecessary;
						zip.ExtractProgress += Zip_ExtractProgress;
						ClearDirectory(_clientPath);
						await Task.Run(() => zip.ExtractAll(_clientPath, ExtractExistingFileAction.OverwriteSilently));
					}
					Registry.SetValue(_registryRoot, "clientVersion", _remoteClientVersion.ToString(), RegistryValueKind.String);
					break;
				default: 
					break;
				}
				// Releases the polling loop in UpdateProcess so it can move on to the next update.
				_updateTarget = UpdateTarget.None;
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error finishing download: " + ex);
				// Also reset on failure, so UpdateProcess does not wait forever.
				_updateTarget = UpdateTarget.None;
			}
		}

		private void Zip_ExtractProgress(object sender, ExtractProgressEventArgs e)
		{
			// Skips events that report no total, which would otherwise produce a NaN or infinite
			// value.
			if (e.TotalBytesToTransfer == 0) return;
			// Extraction fills the second half of the bar: 300 of 1200 bytes gives 25, which shows
			// as 62.5.
			var progress = (float)e.BytesTransferred / e.TotalBytesToTransfer * 100.0f;
			_mainWindow.SetProgress(50.0f + (progress / 2.0f));
		}

		/// <summary>
		/// Clear directory
		/// </summary>
		/// <param name="directoryPath">path</param>
		/// <param name="deleteRoot">whether to delete root</param>
		private void ClearDirectory(string directoryPath, bool deleteRoot = false)
		{
            // With deleteRoot, the folder itself is removed; by default, as both callers here use
            // it, the folder is kept and emptied.
            if (deleteRoot)
            {
                Directory.Delete(directoryPath, true);
                return;
            }
			DirectoryInfo directoryInfo = new DirectoryInfo(directoryPath);
			foreach (FileInfo file in directoryInfo.GetFiles()) file.Delete();
			// Only top-level files are deleted one by one; each subdirectory is removed
			// recursively with all of its contents.
			foreach (DirectoryInfo subDirectory in directoryInfo.GetDirectories()) Directory.Delete(subDirectory.FullName, true);
		}

		#endregion //Updater
	} //App
}
