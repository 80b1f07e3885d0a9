// Plays the Quaravel client's part: creates the OS X input plugin and uses it as the client would.
using System;
using System.Threading;
using Quaravel.API;
using Quaravel.Plugin.MacInput;

class Host
{
	static void Main( )
	{
		InputPlugin input = new InputMac( );
		// InputMac implements both Plugin and InputPlugin, so the same object is viewed through
		// the second interface; the cast throws if it did not.
		Plugin plugin = ( Plugin )input;
		Console.WriteLine( "{0}: {1} {2}.{3}, {4} plugin", plugin.getID( ), plugin.getName( ), plugin.getVersionMajor( ), plugin.getVersionMinor( ), plugin.getPluginType( ) );
		Console.WriteLine( plugin.getDescription( ) );
		input.init( );
		Console.WriteLine( "Press the key to bind to push-to-talk" );
		// Waits up to 10000 ms for the first key or mouse button; on timeout the returned event
		// has both key and button null.
		InputEvent evt = input.grabEvent( 10000 );
		if ( evt.key != null )
		{
			Console.WriteLine( "Push-to-talk bound to key {0} ({1})", evt.key.code, evt.key.name );
			input.startInterceptKey( evt.key, true );
		}
		else if ( evt.button != null )
			Console.WriteLine( "Pressed button {0} ({1})", evt.button.code, evt.button.name );
		else
			Console.WriteLine( "Nothing was pressed" );
		int keyListener = input.addKeyListener( ( key, down ) => Console.WriteLine( "{0} {1}", key.code, down ? "down" : "up" ) );
		int mouseListener = input.addMouseListener( ( button, down ) => Console.WriteLine( "button {0} {1}", button.code, down ? "down" : "up" ) );
		// Polls every 100 ms until 10 seconds pass with no input reported through
		// getLastEventTime.
		while ( DateTime.Now - input.getLastEventTime( ) < TimeSpan.FromSeconds( 10 ) )
			Thread.Sleep( 100 );
		Console.WriteLine( "No input for 10 seconds: the user is idle" );
		// Ends the interception only when a key was bound above, matching the startInterceptKey
		// call.
		if ( evt.key != null )
			input.endInterceptKey( evt.key );
		input.removeKeyListener( keyListener );
		input.removeMouseListener( mouseListener );
		input.shutdown( );
	}
}
