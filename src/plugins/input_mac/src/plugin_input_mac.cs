/*
 * Connects a native input library to the plugin host's listener model. init starts one thread that
 * makes the native processing call and another that polls for native events. The polling thread
 * turns each event into a key or mouse-button event and either hands it to a pending grabEvent
 * call or sends it to the registered listeners. Key events reach listeners only for keys
 * registered through startInterceptKey, and exclusive registrations also ask the native side to
 * suppress the key. The polling thread and callers share m_blnStop, m_blnGrabbing, m_GrabbedEvent
 * and m_LastEventTime.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using Quaravel.API;
using System.Threading;
using System.Windows.Forms;

namespace Quaravel.Plugin.MacInput
{
	public class InputMac : InputPlugin, Quaravel.API.Plugin
	{
		/// <summary>
		/// Reference-counted registration of one key: count starts at 1, each repeated start adds
		/// one, and remove returns true once the count falls below 1. For example, two starts
		/// followed by two ends return false and then true.
		/// </summary>
		public class Interception
		{
			public InputEvent.KeyEvent key;
			/// <summary>
			/// Taken only from the first start call for this key; later starts for the same key
			/// leave it unchanged.
			/// </summary>
			public bool exclusive;
			public int count;

			public Interception( InputEvent.KeyEvent key, bool exclusive )
			{
				this.key = key;
				this.count = 1;
				this.exclusive = exclusive;
			}

			public void add( ) { this.count++; }
			public bool remove( ) { this.count--; return this.count < 1; }
		}

		/// <summary>
		/// Listener IDs start at 1 and only ever increase, so an ID is not handed out again after
		/// its listener is removed.
		/// </summary>
		private int m_KeyDelegateID = 1;
		private int m_MouseDelegateID = 1;
		private Dictionary< int, InputEvent.KeyListenDelegate > m_KeyListenDelegates = new Dictionary< int, InputEvent.KeyListenDelegate >( );
		private Dictionary< int, InputEvent.MouseListenDelegate > m_MouseListenDelegates = new Dictionary< int, InputEvent.MouseListenDelegate >( );
		private List< Interception > m_Interceptions = new List< Interception >( );

		/// <summary>
		/// grabEvent sets this flag, and the polling thread clears it after capturing an event,
		/// which ends grabEvent's wait loop.
		/// </summary>
		private bool m_blnGrabbing = false;
		private InputEvent m_GrabbedEvent = null;

		private DateTime m_LastEventTime = DateTime.Now;

		private const string PLUGIN_ID = "sv_inpmac";
		private const string PLUGIN_NAME = "Quaravel Input Plugin";
		private const string PLUGIN_DESC = "This plugin handles global mouse & keyboard input on Mac OSX";
		private const int VERSION_MAJ = 1;
		private const int VERSION_MIN = 0;

		[DllImport( "libsvmacinput", EntryPoint = "input_init" )]
		public static extern int input_init( );

		[DllImport( "libsvmacinput", EntryPoint = "input_exit" )]
		public static extern void input_exit( );

		[DllImport( "libsvmacinput", EntryPoint = "input_process" )]
		public static extern void input_process( );

		[DllImport( "libsvmacinput", EntryPoint = "input_getEvent" )]
		public static extern int input_getEvent( ref int code, ref int type, ref int down );

		[DllImport( "libsvmacinput", EntryPoint = "input_getName" )]
		public static extern void input_getName( int code, int type, StringBuilder name );

		[DllImport( "libsvmacinput", EntryPoint = "input_suppress" )]
		public static extern void input_suppress( int code, int type );

		[DllImport( "libsvmacinput", EntryPoint = "input_stopsuppress" )]
		public static extern void input_stopsuppress( int code, int type );

		private bool m_blnStop = false;
		private Thread m_Thread;
		private Thread m_ThreadProcess;

		/// <summary>
		/// Reverses the naming that processQueue uses. A code starting with "s" gives type 1 and
		/// anything else gives type 0; the digits after the first character are the code. For
		/// example, "s42" gives type 1, code 42, and "k17" gives type 0, code 17.
		/// </summary>
		private void translateKey( InputEvent.KeyEvent key, ref int code, ref int type )
		{
			type = key.code.StartsWith( "s" ) ? 1 : 0;
			code = Tools.toInt( key.code.Substring( 1 ) );
		}

		/// <summary>
		/// Only checks whether the marker file exists; its contents are not read.
		/// </summary>
		private bool accessibilityApiEnabled( )
		{
			return System.IO.File.Exists( "/private/var/db/.AccessibilityAPIEnabled" );
		}

		private void openPrefsPane( )
		{
			System.Diagnostics.Process.Start( "open /Applications/System\\ Preferences.app/ /System/Library/PreferencePanes/UniversalAccessPref.prefPane/" );
		}

		private void accessibilityDialog( )
		{
			if ( MessageBox.Show( "Quaravel cannot capture keyboard input globally without the right settings. Would you like to change settings now?", "Quaravel", MessageBoxButtons.YesNo ) == DialogResult.Yes )
			{
				openPrefsPane( );
			}
		}

		private void process( )
		{
			input_process( );
		}

		private void processQueue( )
		{
			int code = 0, type = 0, down = 0;
			while ( !m_blnStop )
			{
				// A positive return means code, type and down now hold one event. Otherwise the
				// loop yields with Thread.Sleep(0) and polls again until shutdown sets m_blnStop.
				if ( input_getEvent( ref code, ref type, ref down ) > 0 )
				{
					m_LastEventTime = DateTime.Now;
					string name = "";
					// The key name is fetched only while grabbing, so events passed to listeners
					// carry an empty name.
					if ( m_blnGrabbing )
					{
						StringBuilder str = new StringBuilder( 16 );
						input_getName( code, type, str );
						name = str.ToString( );
					}
					InputEvent evt = null;
					// Type 0 becomes a key named "k" plus the code, type 1 a key named "s" plus
					// the code, and type 2 a mouse button.
					switch ( type )
					{
						case 0:
							evt = new InputEvent( new InputEvent.KeyEvent( "k" + code, name ) );
							break;
						case 1:
							evt = new InputEvent( new InputEvent.KeyEvent( "s" + code, name ) );
							break;
						case 2:
							evt = new InputEvent( new InputEvent.MouseButtonEvent( code, name ) );
							break;
					}
					// A grabbed event is stored for grabEvent and skips the listeners entirely.
					if ( m_blnGrabbing )
					{
						m_GrabbedEvent = evt;
						m_blnGrabbing = false;
						continue;
					}
					// fire listeners
					if ( type == 2 )
					{
						foreach ( var item in m_MouseListenDelegates )
						{
							try
							{
								// Exceptions from a listener are swallowed, so one failing
								// delegate does not stop the others or the polling loop.
								item.Value.Invoke( evt.button, ( down != 0 ) );
							}
							catch { }
						}
					}
					else
					{
						// Key listeners run only when the key currently has an interception; in
						// that case every registered key listener receives the event.
						Interception interception = findInterception( evt.key );
						if ( interception != null )
						{
							foreach ( var item in m_KeyListenDelegates )
							{
								try
								{
									item.Value.Invoke( evt.key, ( down != 0 ) );
								}
								catch { }
							}
						}
					}

				}
				else
				{
					// idle
					Thread.Sleep( 0 );
				}
			}
		}

		public void init( )
		{
			// The dialog only offers to open the preferences, and init continues whatever the
			// answer.
			if ( !accessibilityApiEnabled( ) )
				accessibilityDialog( );
			// A zero result from the native init throws before either thread is started.
			if ( input_init( ) == 0 )
				throw new Exception( "Could not initialize input!" );
			m_ThreadProcess = new Thread( process );
			m_ThreadProcess.Priority = ThreadPriority.Highest;
			m_ThreadProcess.Start( );
			m_Thread = new Thread( processQueue );
			m_Thread.Priority = ThreadPriority.Highest;
			m_Thread.Start( );
		}

		public void shutdown( )
		{
			if ( m_Thread != null )
			{
				// The stop flag lets processQueue leave its loop so that Join returns; input_exit
				// runs only after that.
				m_blnStop = true;
				m_Thread.Join( );
				m_Thread = null;
			}
			input_exit( );
		}

		public InputEvent grabEvent( int timeout )
		{
			// The 100 ms pause comes before grabbing begins. m_GrabbedEvent is preset to an empty
			// event, which is what comes back if the wait runs out.
			Thread.Sleep( 100 );

			m_GrabbedEvent = new InputEvent( );
			m_blnGrabbing = true;

			// The timeout in milliseconds becomes a count of 10 ms steps: 1000 gives 100 steps,
			// and anything under 10 gives none.
			timeout /= 10;
			while ( m_blnGrabbing && timeout > 0 )
			{
				Application.DoEvents( );
				Thread.Sleep( 10 );
				--timeout;
			}
			return m_GrabbedEvent;
		}

		public DateTime getLastEventTime( )
		{
			return m_LastEventTime;
		}

		public int addKeyListener( InputEvent.KeyListenDelegate dlg )
		{
			int nID = m_KeyDelegateID++;
			m_KeyListenDelegates.Add( nID, dlg );
			return nID;
		}

		public void removeKeyListener( int id )
		{
			m_KeyListenDelegates.Remove( id );
		}

		public int addMouseListener( InputEvent.MouseListenDelegate dlg )
		{
			int nID = m_MouseDelegateID++;
			m_MouseListenDelegates.Add( nID, dlg );
			return nID;
		}

		public void removeMouseListener( int id )
		{
			m_MouseListenDelegates.Remove( id );
		}

		/// <summary>
		/// Linear search that returns the first entry whose key compares equal, or null.
		/// </summary>
		private Interception findInterception( InputEvent.KeyEvent key )
		{
			foreach ( Interception i in m_Interceptions )
			{
				if ( i.key.CompareTo( key ) == 0 )
					return i;
			}
			return null;
		}

		/// <summary>
		/// A repeated start only increments the count. The native suppress call happens only on the
		/// first start, and only when exclusive is true.
		/// </summary>
		public void startInterceptKey( InputEvent.KeyEvent key, bool exclusive )
		{
			Interception it = findInterception( key );
			if ( it != null )
			{
				it.add( );
				return;
			}
			int code = 0, type = 0;
			translateKey( key, ref code, ref type );
			if ( exclusive )
				input_suppress( code, type );
			m_Interceptions.Add( new Interception( key, exclusive ) );
		}

		public void endInterceptKey( InputEvent.KeyEvent key )
		{
			Interception it = findInterception( key );
			if ( it != null )
			{
				// Native suppression is lifted and the entry removed only once the last matching
				// start has been ended; keys with no entry are ignored.
				if ( !it.remove( ) )
					return;
				int code = 0, type = 0;
				translateKey( it.key, ref code, ref type );
				input_stopsuppress( code, type );
				m_Interceptions.Remove( it );
			}
		}

		/// <summary>
		/// The identity and version getters below return constants to the plugin host.
		/// </summary>
		public string getID( )
		{
			return PLUGIN_ID;
		}

		public string getName( )
		{
			return PLUGIN_NAME;
		}

		public string getDescription( )
		{
			return PLUGIN_DESC;
		}

		public int getVersionMajor( )
		{
			return VERSION_MAJ;
		}

		public int getVersionMinor( )
		{
			return VERSION_MIN;
		}

		public API.Types.PluginType getPluginType( )
		{
			return Types.PluginType.Input;
        }
	}
}
