/*
 * Decides whether debug output is on by OR-ing four sources: the constructor's atStart value, two
 * file flags, and the optional alsoOn condition. Changes come from the file flags' onChanged
 * callbacks and from the polling tick. Both feed into evaluate, which updates isOn under a lock
 * and then raises onChanged. alsoOn has to be assigned before Start, because Start creates the
 * polling only when alsoOn is set. Turning debug on starts the logger; turning it off only clears
 * isOn, and the logger keeps running until Dispose.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;

using SOLNOTEC.Support;

namespace SOLNOTEC.License
	{
		/// <summary>
		/// Per-driver debug switch. Watches two flag files in the "debug" folder, one named after the driver's assembly and
		/// one under the kit's own name, and reconciles the debug state against an optional extra condition (alsoOn) that is
		/// re-read on a polling ticker. While on it routes the logger to the console so the device's own log lines show up there.
		/// </summary>
		public class SOLNOTECDebugSwitch : IDisposable
			{
				private SOLNOTECLogger logger = new SOLNOTECLogger();

				private bool enabled = false;

				private Assembly driverAssembly;
				private string moduleName;

				public SOLNOTECLogger Logger => logger;
				private void updateLogger( SOLNOTECLogger value ) => logger = value;

				public bool isOn => enabled;
				private void updateOn( bool value ) => enabled = value;

				// Driver version, read at Start; "v?" until then.
				private string version = "v?";

				public Action<bool> onChanged;
				public Action<string, Exception> onException;
				public Action<string> onConsole;

				private bool debugAtStart;
				private SOLNOTECFileFlag assemblyFlag;
				private SOLNOTECFileFlag kitFlag;
				private SOLNOTECPolling polling;

				/// <summary>Extra "debug wanted" condition (e.g. a JSON flag field). Null = file flags only.</summary>
				public Func<bool> alsoOn;

				private bool alsoWanted;
				private bool disposed;

				public string driverVersion => version;
				private void updateVersion( string value ) => version = value;

				private object sync = new object();

				public SOLNOTECDebugSwitch( Assembly assembly, string module, bool atStart )
				{
					this.driverAssembly = assembly;
					this.moduleName = module;
					this.debugAtStart = atStart;

					// When atStart is set, logging begins here, so lines logged before Start
					// already reach the console.
					this.updateOn( atStart );
					if ( this.isOn ) this.beginLogging();
				}

				public void Dispose()
				{
					this.onConsole?.Invoke( "[SOLNOTECDebugSwitch.Dispose]" );

					// disposed is set first so that any tick or flag callback still in progress
					// returns early. The null checks cover a switch that was never started.
					this.disposed = true;
					this.polling?.Dispose();
					this.assemblyFlag?.Dispose();
					this.kitFlag?.Dispose();
					this.Logger?.Stop();
				}

				public void Start()
				{
					var name = this.driverAssembly.GetName().Name;
					this.updateVersion( SOLNOTECLicenseFiles.driverVersion( this.driverAssembly ) );
					// An empty version from the license files is shown as "v?".
					if ( this.driverVersion == string.Empty ) this.updateVersion( "v?" );

					this.onConsole?.Invoke( "[SOLNOTECDebugSwitch.Start] " + name );

					// debugAtStart is part of every evaluate, so while it is set debug can never
					// be switched off.
					if ( this.debugAtStart ) CrestronConsole.PrintLine( this.moduleName + ": " + this.driverVersion + ", Debug flag temporarily set on ProcessorStart (for debugging driver)" );

					this.assemblyFlag = new SOLNOTECFileFlag( "debug", name ); // file flag #1: named after the assembly
					this.kitFlag = new SOLNOTECFileFlag( "debug", "solnotec.sdk.homematic" );       // file flag #2: named after the kit
					foreach ( var flag in new[] { this.assemblyFlag, this.kitFlag } )
					{
						flag.onException = this.SOLNOTECFileFlag_onException;
						flag.onChanged = evaluate;
						flag.Start();
					}

					// Without alsoOn, no ticker is created and only the file flags drive the
					// state.
					if ( this.alsoOn == null ) return;

					this.polling = new SOLNOTECPolling();
					this.polling.lowPriority = false;

					this.polling.onException = this.SOLNOTECPolling_onException;
					this.polling.onTimedout = () => this.SOLNOTECPolling_onTimedout();
					this.polling.Start( 30 );

					this.SOLNOTECPolling_onTimedout(); // read the flag field now, don't wait for the first tick
				}

				private void SOLNOTECPolling_onTimedout()
				{
					if ( this.disposed ) return;

					bool also = false;
					// If alsoOn throws, it counts as false and the exception is reported through
					// onException.
					try { also = this.alsoOn?.Invoke() ?? false; } catch ( Exception exception ) { this.onException?.Invoke( "[SOLNOTECDebugSwitch.SOLNOTECPolling_onTimedout]", exception ); }
					if ( also == this.alsoWanted ) return; // unchanged -> leave debug alone, don't churn the logger

					this.alsoWanted = also;
					this.evaluate();
				}

				public void Log( string message )
				{
					this.Logger.Log( message );
				}

				private void evaluate()
				{
					this.onConsole?.Invoke( "[SOLNOTECDebugSwitch.evaluate]" );

					if ( this.disposed ) return;

					bool value;

					// The lock makes comparing and updating isOn a single step when a file flag
					// callback and a polling tick run at the same time. onChanged is raised after
					// the lock is released, and only when the value actually changed.
					lock ( sync )
					{
						value = this.debugAtStart || this.alsoWanted || ( this.assemblyFlag?.isSet ?? false ) || ( this.kitFlag?.isSet ?? false );
						if ( value == this.isOn ) return;

						CrestronConsole.PrintLine( this.moduleName + ": " + this.driverVersion + ", Debug flag set to " + ( value ? "ON" : "OFF" ) );

						this.updateOn( value );
						if ( value ) this.beginLogging();
					}

					this.onChanged?.Invoke( value );
				}

				private void beginLogging()
				{
					this.Logger.Start();
					// The display handler is attached only when none is set. Repeated switch-ons
					// therefore add no second handler, and a handler assigned elsewhere is kept.
					if ( this.Logger.displayMessage == null ) this.Logger.displayMessage = ( message ) => this.SOLNOTECLogger_displayMessage( message );
				}

				private void SOLNOTECFileFlag_onException( string where, Exception exception )
				{
					this.onException?.Invoke( where, exception );
				}

				/// <summary>
				/// Adapter for the file flags' onChanged. The passed value is ignored because
				/// evaluate re-reads both flags.
				/// </summary>
				private void evaluate( bool _ ) { this.evaluate(); }

				private void SOLNOTECPolling_onException( string where, Exception exception )
				{
					this.onException?.Invoke( where, exception );
				}

				private void SOLNOTECLogger_displayMessage( string message )
				{
					CrestronConsole.PrintLine( this.moduleName + ": " + message );
				}
			}
	}
