/*
 * Finds, downloads and launches product updates. GetUpdateInfoAsync asks the registered release
 * providers, or the default one if none are registered, all at once and merges their releases into
 * an UpdateInfo. EnsureUpdateOnStorage downloads a release's files as a DownloadManager batch into
 * a per-version folder under CommonApplicationData, checks them with IsUpdateReady, then deletes
 * the other version folders. ApplyAsync picks an installer executable, writes Update.cmd, and
 * tries the Troubleshooter service before starting the process directly. Both guarded operations
 * go through ExceptionGuardAsync, which retries, handles cancellation and turns failures into
 * Status and InternalError instead of throwing, while status changes reach listeners through
 * UpdaterStatusChanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft;
using Brarovo.Framework.Attributes.JetBrains;
using Brarovo.Framework.Common;

#pragma warning disable 4014

namespace Brarovo.Common.Deployment.Update {
	public sealed class Updater {
		private static readonly ILog Log = LogFactory.Instance.GetLogger(typeof(Updater));

		private const string UpdateIniFileName = "updates.ini";
		private const string UpdateCmdFileName = "Update.cmd";
		/// <summary>
		/// Holds a backslash, so it adds two folder levels under CommonApplicationData.
		/// </summary>
		private const string DefaultUpdatesDirectoryName = @"braratro\Updates";

		/// <summary>
		/// Auto update parameter format (/passive UPDATE_SERVER={0} {1}).
		/// </summary>
		private const string InstallerAutoUpdateParametersFormat = @"/passive UPDATE_SERVER={0} {1}";

		/// <summary>
		/// One of these is chosen by updateInitiator and becomes the second argument of
		/// InstallerAutoUpdateParametersFormat.
		/// </summary>
		private const string RestartFrontParameter = @"RESTART_FRONT=TRUE";
		private const string RestartOfficeParameter = @"RESTART_OFFICE=TRUE";
		private const string RestartAgentParameter = @"RESTART_AGENT=TRUE";

		/// <summary>
		/// The leading space and the quotes make the restart context a separate quoted argument
		/// after the base parameters.
		/// </summary>
		private const string RestartContextParameterFormat = @" ""RestartContext={0}""";

		private DownloadManager downloadManager;

		/// <summary>
		/// Created on first use and rooted at UpdatesStorageRootPath, so downloads land in the same
		/// tree that GetTargetDirectory and CleanupUpdates use.
		/// </summary>
		private DownloadManager DownloadManager => downloadManager ?? (downloadManager = GetDownloadManager());

		private readonly RmsComponentType updateInitiator;
		/// <summary>
		/// Read with the indexer in GetUpdateParams, so an initiator value missing from this map
		/// throws KeyNotFoundException there; Unknown adds no restart flag.
		/// </summary>
		private readonly Dictionary<RmsComponentType, string> ComponentRestartParameter = new Dictionary<RmsComponentType, string>
			                                                                                 {
																							 { RmsComponentType.Unknown, string.Empty },
				                                                                             { RmsComponentType.Agent, RestartAgentParameter },
				                                                                             { RmsComponentType.Front, RestartFrontParameter },
				                                                                             { RmsComponentType.Office, RestartOfficeParameter }
			                                                                             };

		/// <summary>
		/// Root folder to store update binaries
		/// </summary>
		public string UpdatesStorageRootPath { get; }

		/// <summary>
		/// Set and disposed by each ExceptionGuardAsync call and nulled afterwards, so Cancel does
		/// nothing while no guarded operation is running.
		/// </summary>
		private CancellationTokenSource cancelationSource;
		/// <summary>
		/// Particular download job currently running
		/// </summary>
		private IDownloadFileBatch currentJob;

		/// <summary>
		/// Suspends download process.
		/// </summary>
		/// <returns>Returns false if updater is not suspendable.</returns>
		public bool TryPause() {
			// Status becomes Pause even when no job exists, and the method always returns true.
			// Pause counts as not updating, which is what lets Resume go ahead.
			Log.Info("TryPause operation initiated");
			currentJob?.Suspend();

			Status = UpdaterStatusType.Pause;
			return true;
		}

		/// <summary>
		/// Resumes suspended download process (if it is suspded, Version == null or something).
		/// </summary>
		public void Resume() {
			// Returns early while loading or downloading is already active, or when no batch has
			// ever been queued.
			if ( IsUpdating || currentJob == null ) {
				return;
			}
			Log.Info( "Resume operation initiated" );
			Status = UpdaterStatusType.Downloading;
			currentJob.Resume();
		}

		/// <summary>
		/// With an empty subfolder, Path.Combine leaves the storage root at the Updates folder
		/// itself.
		/// </summary>
		public Updater(RmsComponentType updateInitiator)
			: this( updateInitiator, string.Empty ) {
		}

		public Updater(RmsComponentType updateInitiator, string productUpdateSubfolder ) {
			Status = UpdaterStatusType.NotExecuted;
			this.updateInitiator = updateInitiator;
			// Progress<T> captures the current SynchronizationContext here, so
			// UpdaterStatusChanged is raised later on that context and not inside the Status
			// setter.
			statusUpdateInvoker = new Progress<UpdaterStatusType>(OnUpdaterStatusChanged);

			UpdatesStorageRootPath = GetUpdatesStorePath( productUpdateSubfolder );
		}

		private static string GetUpdatesStorePath( string productUpdateSubfolder ) {
			// String Localizer:SkipOperation Start
			return Path.Combine(Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ), DefaultUpdatesDirectoryName, productUpdateSubfolder );
			// String Localizer:SkipOperation End
		}

		/// <summary>
		/// Used only while no provider has been registered; it points at updates.ini through a
		/// relative URI.
		/// </summary>
		public IReleaseInfoProvider DefaultReleaseProvider { get; set; } = new ServerManifestReleaseInfoProvider( new Uri( UpdateIniFileName, UriKind.Relative ) );

		private readonly List<IReleaseInfoProvider> providers = new List<IReleaseInfoProvider>();

		/// <summary>
		/// Contains uses the provider's Equals, so a second registration of the same provider is
		/// ignored; returning this allows chained calls.
		/// </summary>
		public Updater RegisterReleaseProvider( IReleaseInfoProvider provider ) {
			if ( !providers.Contains( provider ) ) {
				providers.Add( provider );
			}
			return this;
		}

		/// <summary>
		/// Because ExceptionGuardAsync catches failures, the returned task gives null on error and
		/// does not fault; callers must check Status or InternalError.
		/// </summary>
		public Task<UpdateInfo> GetUpdateInfoAsync( [NotNull] DeploymentUpdateContext ctx ) {
			if ( ctx == null ) {
				throw new ArgumentNullException( nameof(ctx) );
			}
			return this.ExceptionGuardAsync( async () => {
					Status = UpdaterStatusType.LoadingUpdateInfo;
					var currentVersion = ctx.CurrentVersion;

					// Catches each provider's errors and returns an empty list, so one failing
					// source cannot hide the releases of the others. Network and IO errors are
					// logged as warnings, all others as errors.
					async Task<IEnumerable<ReleaseInfo>> GetUpdates( IReleaseInfoProvider provider ) {
						try {
							return await provider.GetReleasesAsync( ctx, DownloadManager );
						} catch ( Exception ex ) when ( ex is WebException || ex is IOException ) {
							Log.Warn( "Error loading update info: " + ex.Message );
						} catch ( Exception ex ) {
							Log.Error( "Error loading update info.", ex );
						}
						return Enumerable.Empty<ReleaseInfo>();
					}
					// Registered providers replace the default provider and are not added to it.
					var providersAvailable = providers.Any() ? providers.AsEnumerable() : new[] { DefaultReleaseProvider };
					// All providers run at the same time; the run ends when the slowest one
					// finishes.
					var updates = await TaskEx.WhenAll( providersAvailable.Select( GetUpdates ) );
					var result = UpdateInfo.Create(currentVersion, updates.SelectMany( items => items));
					
					// Putting Status back to NotExecuted makes IsUpdating false again, so
					// EnsureUpdateOnStorage may be called next.
					Status = UpdaterStatusType.NotExecuted;

					return result;
				} );
		}

		/// <summary>
		/// This will always actualize update for target release on storage.
		/// If update has been downloaded before update logic will have to ensure 
		/// that downloaded binaries stay actual
		/// If this method is returns false after <see cref="EnsureUpdateOnStorage"/> invocation 
		/// all subsequently query of updates should be treated as anomaly. 
		/// Most likely Updater will be unable to download update parts
		/// </summary>
		public bool IsUpdateReady( [NotNull] ReleaseInfo target ) {
			if ( target == null ) {
				throw new ArgumentNullException( nameof(target) );
			}
			var updatePath = GetTargetDirectory( target.Version );
			// Each Content key goes to EntryValidator and each value is a file name relative to
			// the version folder. Files are checked in parallel. Empty Content in an existing
			// folder counts as ready.
			return Directory.Exists( updatePath ) && target.Content.AsParallel().All( pair => {
				var filePath = Path.Combine( updatePath, pair.Value );
				return File.Exists( filePath ) && target.EntryValidator( pair.Key, filePath );
			} );
		}

		/// <summary>
		/// Applies the update - start executable installer
		/// </summary>
		[NotNull]
		public async Task ApplyAsync( [NotNull] DeploymentUpdateContext ctx, [NotNull] ReleaseInfo release ) {
			if ( ctx == null ) {
				throw new ArgumentNullException( nameof(ctx) );
			}
			if ( release == null ) {
				throw new ArgumentNullException( nameof(release) );
			}

			// Readiness is not checked here; InvokeUpdateAsync keeps only .exe files that actually
			// exist.
			var updateDir = GetTargetDirectory( release.Version );
			var requestedFiles = release.Content.Values.Select( s => Path.Combine( updateDir, s ) ).ToArray();
			// Failures are not rethrown: both handlers store the exception in InternalError and
			// set Status to Error, and they differ only in how they log.
			try {
				await InvokeUpdateAsync( ctx, requestedFiles );
			} catch ( UpdateLaunchingFailedException ex ) {
				Log.Error( "Error while running update: " + ex.Message );
				InternalError = ex;
				Status = UpdaterStatusType.Error;
			} catch ( Exception ex ) {
				Log.Error( ex );
				InternalError = ex;
				Status = UpdaterStatusType.Error;
			}
		}

		/// <summary>
		/// Ensures that update binaries of the target release are downloaded to storage
		/// </summary>
		[NotNull]
		public Task EnsureUpdateOnStorage( [NotNull] DeploymentUpdateContext ctx, ReleaseInfo target ) {
			if ( ctx == null ) {
				throw new ArgumentNullException( nameof(ctx) );
			}

			if ( target == null ) {
				throw new ArgumentNullException( nameof(target) );
			}

			// Checked only on entry; Pause, Error and Complete all allow a new run.
			if ( IsUpdating ) {
				throw new InvalidOperationException( "Updater is already running an update procedure." );
			}

			// Content keys become download URIs through ctx, and values stay as target file names.
			// The version string is both the batch id and the folder name kept by cleanup. The
			// validator ignores the downloaded list and checks the storage again with
			// IsUpdateReady.
			return ExceptionGuardAsync( () => InternalEnsureUpdateAsync( target.Version.ToString(), target.Content.ToDictionary( pair => ctx.GetFileLocationUri( pair.Key ), pair => pair.Value ), files => IsUpdateReady( target ) ) );
		}

		public event EventHandler<UpdaterStatusChangedEventArgs> UpdaterStatusChanged;
		public event EventHandler<UpdaterProgressChangedEventArgs> UpdaterProgressChanged;

		/// <summary>
		/// This will cancel current download process
		/// </summary>
		public void Cancel() {
			Log.Info( "Update procedure canceling" );
			cancelationSource?.Cancel();
		}

		/// <summary>
		/// Total number of attempts, not extra retries. With 3: attempts 1 and 2 fail and are
		/// retried after the interval, logged as attempt 2 of 3 and 3 of 3; a third failure has
		/// retryCounter 1, so no filter matches and Status becomes Error. A value of 1 or less
		/// means no retry.
		/// </summary>
		public int UpdateRetryCount = 3;
		public TimeSpan UpdateRetryInterval = TimeSpan.FromMinutes(1);

		private async Task<T> ExceptionGuardAsync<T>( Func<Task<T>> action ) {
			// Each guarded operation starts from a clean state, so an error left from an earlier
			// run does not remain.
			Status = UpdaterStatusType.NotExecuted;
			InternalError = null;

			try {
				// setup cancelation source
				using ( cancelationSource = new CancellationTokenSource() ) {
					var retryCounter = UpdateRetryCount;
					while ( true ) { // retry loop
						try {
							return await action();
						} catch ( IOException ex ) when ( ex is FileNotFoundException || ex is DirectoryNotFoundException ) {
							throw;
						} catch ( UpdateBinariesCorruptedException ex ) when ( retryCounter > 1 ) {
							Log.Warn( ex.Message );
						} catch ( Exception ex ) when ( retryCounter > 1 && ( ex is WebException || ex is IOException ) ) {
							Log.Warn( $"Update action is interrupted with error: [{ex.GetType().Name}] {ex.Message}, Status: {( ex as WebException )?.Status}" );
							// recoverable network / io error
						}
						retryCounter--;
						// retry after delay
						Log.Warn( $@"Retrying update action after delay (attempt {UpdateRetryCount - retryCounter + 1} of {UpdateRetryCount})" );
						// The token makes Cancel during the wait end with
						// OperationCanceledException, which gives Abort instead of Error.
						await TaskEx.Delay( UpdateRetryInterval, cancelationSource.Token );
					}
				}
			} catch ( OperationCanceledException ) {
				Log.Info( "Downloading is canceled bu user." );
				Status = UpdaterStatusType.Abort;
			} catch ( Exception ex ) when ( ex is WebException || ex is IOException ) {
				InternalError = ex;
				Log.Warn( $"Error while downloading update: [{ex.GetType().Name}] {ex.Message}" );
				Status = UpdaterStatusType.Error;
			} catch ( Exception ex ) {
				InternalError = ex;
				Log.Error( "Error while downloading update", ex );
				Status = UpdaterStatusType.Error;
			} finally {
				// reset cancelation source
				cancelationSource = null;
			}
			// Reached only after a handled failure or cancellation, so the result is null for
			// reference types.
			return default( T );
		}

		public string GetTargetDirectory( [NotNull] Version version ) {
			// The version string is passed through NormalizeFileName with a space before it is
			// used as a folder name.
			return Path.Combine( UpdatesStorageRootPath, version.ToString().NormalizeFileName( ' ' ) );
		}

		private async Task<string[]> InternalEnsureUpdateAsync( string id, IDictionary<Uri, string> payload, Func<IEnumerable<string>, bool> validator = null ) {
			Log.Info( "Downloading installer files started" );

			// Build job and save it for further documentation
			Version = id;
			Status = UpdaterStatusType.UpdateVersionResolved;
			Status = UpdaterStatusType.Downloading;

			var job = await DownloadManager.QueueBatchAsync( id, payload );
			// Kept so that TryPause and Resume can act on the running batch.
			currentJob = job;
			// After ConfigureAwait(false) the rest may run on a thread-pool thread; status events
			// still go through the captured Progress context.
			var result = await job.Run( new Progress<DownloadProgressInfo>( info => OnUpdaterProgressChanged( UpdaterOperationType.DownloadingInstallerExecutable, false, info ) ), cancelationSource.Token ).ConfigureAwait( false );

			// Throwing here sends control back to the retry loop in ExceptionGuardAsync.
			if ( validator != null && !validator( result ) ) {
				throw new UpdateBinariesCorruptedException( "Download result verification is failed" );
			}

			// Runs only after validation passes, so a failed download never deletes older
			// versions.
			CleanupUpdates( id );
			Status = UpdaterStatusType.Complete;
			return result;
		}

		public UpdaterStatusType Status {
			get { return status; }
			private set {
				// Reports only real changes; the backing field is volatile because callers such as
				// Resume and IsUpdating may read it from other threads.
				if ( status == value ) {
					return;
				}
				status = value;
				statusUpdateInvoker.Report( status );
			}
		}

		private volatile UpdaterStatusType status;
		private readonly IProgress<UpdaterStatusType> statusUpdateInvoker;

		public string Version { get; private set; }

		/// <summary>
		/// Only LoadingUpdateInfo and Downloading count as busy; an enum value not listed here
		/// throws instead of being guessed.
		/// </summary>
		public bool IsUpdating {
			get {
				switch ( Status ) {
					case UpdaterStatusType.NotExecuted:
					case UpdaterStatusType.Pause:
					case UpdaterStatusType.Abort:
					case UpdaterStatusType.Error:
					case UpdaterStatusType.Complete:
					case UpdaterStatusType.UpdateVersionResolved:
						return false;
					case UpdaterStatusType.LoadingUpdateInfo:
					case UpdaterStatusType.Downloading:
						return true;
					default:
						throw new ArgumentOutOfRangeException( nameof(Status), Status, null );
				}
			}
		}

		private DownloadManager GetDownloadManager() {
			return new DownloadManager( new BuiltinDownloadEngine(), UpdatesStorageRootPath );
		}

		/// <summary>
		/// Deletes every top-level folder under the storage root whose name does not match target,
		/// ignoring case. Deletions run in parallel, and each failure is logged and skipped.
		/// </summary>
		private void CleanupUpdates( [NotNull] string target ) {
			if ( target == null ) {
				throw new ArgumentNullException( nameof(target) );
			}
			// Remove unused directories
			Directory.EnumerateDirectories( UpdatesStorageRootPath, "*", SearchOption.TopDirectoryOnly )
					 .Where( s => !target.Equals( Path.GetFileName( s ), StringComparison.InvariantCultureIgnoreCase ) )
					 .AsParallel()
					 .ForAll( s => {
						 Log.Debug( "Removing content from: " + s );
						 try {
							 Directory.Delete( s, true );
						 } catch ( Exception ex ) {
							 Log.Warn( $"Cleanup error: [{ex.GetType().Name}] {ex.Message}" );
						 }
					 } );
		}

		/// <summary>
		/// UseShellExecute must be false for UserName and Password to apply. The working directory
		/// is the executable's folder, the same one whose access rules are changed.
		/// </summary>
		private static ProcessStartInfo GetProcessStartInfo( string fileName, string arguments, NetworkCredential credential = null ) {
			var result = new ProcessStartInfo( fileName, arguments ) {
				UseShellExecute = false,
				WorkingDirectory = Path.GetDirectoryName( fileName )
			};
			if ( credential != null ) {
				Log.Info( "Setting special user credentials" );
				// allow specified user to access working installation directory
				AddDirectorySecurity( result.WorkingDirectory, credential.UserName, FileSystemRights.FullControl, AccessControlType.Allow );

				result.UserName = credential.UserName;
				if ( credential.SecurePassword != null && credential.SecurePassword.Length > 0 ) {
					result.Password = credential.SecurePassword; // Password should not be NULL otherwise process refuses to start
				}
				if ( !string.IsNullOrEmpty( credential.Domain ) ) {
					result.Domain = credential.Domain; // Domain should be NULL if not used.
				}
			}
			return result;
		}

		private static void AddDirectorySecurity( string path, string account, FileSystemRights rights, AccessControlType controlType ) {
			// transfer rights to specified user if provided

			var directoryInfo = new DirectoryInfo( path ); // So that the path needs to exist, DirectoryNotFoundException is thrown if not
			// Reads the existing ACL, adds the rule and writes it back, so the rules already there
			// are kept.
			var directorySecurity = directoryInfo.GetAccessControl();
			directorySecurity.AddAccessRule( new FileSystemAccessRule( account,
																	   rights,
																	   inheritanceFlags: InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
																	   propagationFlags: PropagationFlags.None, type: controlType ) );
			directoryInfo.SetAccessControl( directorySecurity );
		}

		private void CreateCommandFile( string filePath, string arguments ) {
			var sb = new StringBuilder();
			// Sets the console code page to UTF-8, matching File.WriteAllText's default encoding,
			// so paths with non-ASCII characters stay readable when the script runs.
			sb.AppendLine( "@chcp 65001" );
			// The executable path is quoted so spaces in the storage path do not split it.
			sb.AppendLine( "\"" + filePath + "\" " + arguments );
			// Written to the storage root and overwritten on each apply. A write failure is only
			// logged, so launching goes on.
			var cmdPath = Path.Combine( UpdatesStorageRootPath, UpdateCmdFileName );
			Log.Info( $"Creating file '{cmdPath}', Content:{Environment.NewLine}{sb}" );
			try {
				File.WriteAllText( cmdPath, sb.ToString() );
				Log.Info( "File successfully created" );
			} catch ( Exception ex ) when ( ex is IOException || ex is UnauthorizedAccessException ) {
				Log.Error( "Error creating file", ex );
			}
		}

		/// <summary>
		/// With the Front initiator, update URI U and restart context C, this yields /passive
		/// UPDATE_SERVER=U RESTART_FRONT=TRUE "RestartContext=C"; with Unknown the base part ends
		/// in a trailing space.
		/// </summary>
		private string GetUpdateParams( DeploymentUpdateContext context ) {
			var params4AutoUpdate = new StringBuilder();

			// should transfer restart context to invoker process anyway
			params4AutoUpdate.AppendFormat( InstallerAutoUpdateParametersFormat, context.UpdateUri, ComponentRestartParameter[updateInitiator] );
			if ( context.ClientRestartContext != null ) {
				params4AutoUpdate.AppendFormat( RestartContextParameterFormat, context.ClientRestartContext );
			}

			return params4AutoUpdate.ToString();
		}

		private async Task InvokeUpdateAsync( DeploymentUpdateContext context, string[] requestedFiles ) {
			// Keeps existing .exe files and orders them by the length of their folder path,
			// shallowest first. It prefers a name starting with Setup, then UpdateLoader.exe, then
			// any executable. If there is none, the InvalidOperationException is caught in
			// ApplyAsync's general handler.
			var executable = requestedFiles.Where( s => !string.IsNullOrEmpty( s ) && ".exe".Equals( Path.GetExtension( s ), StringComparison.InvariantCultureIgnoreCase ) && File.Exists( s ) ).OrderBy( s => Path.GetDirectoryName( s )?.Length ?? 0 ).ToArray();
			var updateExecutable = executable.FirstOrDefault( s => Path.GetFileName( s ).StartsWith( "Setup", StringComparison.InvariantCultureIgnoreCase ) );
			if ( updateExecutable == null ) {
				updateExecutable = executable.FirstOrDefault( s => "UpdateLoader.exe".Equals( Path.GetFileName( s ), StringComparison.InvariantCultureIgnoreCase ) ) ?? executable.FirstOrDefault() ?? throw new InvalidOperationException( "There is no setup executable in batch" );
			}

			var updateParams = GetUpdateParams( context );

			Log.InfoFormat( "Starting installer executable process; FilePath: '{0}'; Params: {1}; SpecialUserCredentials: {2}; Domain: '{3}'; UserName: '{4}'", updateExecutable,
			                updateParams, context.Credential != null, context.Credential?.Domain, context.Credential?.UserName );
			// Create cmd file for update
			CreateCommandFile( updateExecutable, updateParams );

			// Trying autoupdate service first
			if ( IsAutoUpdatePossible() ) {
				Log.Info( "Trying to invoke autoupdate service" );
				var invokeResult = await UpdateServiceCaller.TryInvokeAsync( updateExecutable, updateParams );
				// isSuccess false means the service could not run the update, so a direct start is
				// attempted. isSuccess true with a non-success result throws, with no direct-start
				// fallback.
				if ( invokeResult.isSuccess ) {
					switch ( invokeResult.result.ExecutionResult ) {
					case RunApplicationResult.ExecuteApplicationResult.Success:
						break;
					case RunApplicationResult.ExecuteApplicationResult.UnknownError:
						throw new UpdateLaunchingFailedException( "Autoupdate service invocation error",
																  invokeResult.result.Error );
					default:
						throw new UpdateLaunchingFailedException( string.Format( "Autoupdate service encountered  a error ({0}, ExitCode = {1}).",
																				 invokeResult.result?.ExecutionResult,
																				 invokeResult.result?.ExitCode ) );
					}
					// The service has started the installer, so no local process is started.
					return;
				} else {
					Log.Warn( "Autoupdate service is failed to run update." );
					// failed to connect autoupdate server
				}
			} else {
				Log.Warn( "Autoupdate service is not running or installed!" );
			}

			// The direct start below needs an interactive or elevated session; otherwise the
			// update fails here with no further fallback.
			if ( !Environment.UserInteractive && !WindowsIdentity.GetCurrent().IsElevated() ) {
				throw new UpdateLaunchingFailedException( "Running update in non elevated and non user interactive session is imposssible." );
			}
			// running as elevated user or interactive user is good:
			// starting new process for installer executable
			try {
				Log.Info( "Running update as regular application." );
				// The installer is not waited on; success means only that the process started.
				Process.Start( GetProcessStartInfo( updateExecutable, updateParams, context.Credential ) );
			} catch ( Exception ex ) {
				throw new UpdateLaunchingFailedException( "Error when starting update executable", ex );
			}
		}

		/// <summary>
		/// Called through statusUpdateInvoker on the context captured in the constructor, not on
		/// the thread that changed Status.
		/// </summary>
		private void OnUpdaterStatusChanged( UpdaterStatusType statusType ) {
			UpdaterStatusChanged?.Invoke( this, new UpdaterStatusChangedEventArgs( statusType ) );
		}

		/// <summary>
		/// The method invokes UpdaterProgressChanged event.
		/// </summary>
		/// <param name="operationType">One of UpdaterOperationType enum values indicating type of the operation for which
		/// the method is called.</param>
		/// <param name="isIndeterminate">Indicates whether progress is determinate. True - indeterminate progress,
		/// false - determinate progress.</param>
		/// <param name="downloadProgressInfo">A DownloadProgressInfo object containing the range and value of the progress.</param>
		private void OnUpdaterProgressChanged( UpdaterOperationType operationType, bool isIndeterminate, DownloadProgressInfo downloadProgressInfo ) {
			UpdaterProgressChanged?.Invoke( this, new UpdaterProgressChangedEventArgs( operationType, isIndeterminate, downloadProgressInfo ) );
		}
		public Exception InternalError { get; private set; }

		/// <summary>
		/// Returns true in case that Troubleshooter service (that can update the server)
		/// is launched on the local machine, false otherwise.
		/// </summary>
		public static bool IsAutoUpdatePossible() {
			// Looks through every local process for a name prefix; it does not check that the
			// service answers.
			return Process.GetProcesses()
				.FirstOrDefault(
					process =>
						process.ProcessName.StartsWith("Brarovo.Troubleshooter.Service")) != null;
		}
	}
}
