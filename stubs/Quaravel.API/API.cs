// Stand-in for the Quaravel client's plugin API: only what InputMac and the example host use.
using System;

namespace Quaravel.API
{
	public interface Plugin
	{
		string getID( );
		string getName( );
		string getDescription( );
		int getVersionMajor( );
		int getVersionMinor( );
		Types.PluginType getPluginType( );
	}

	public interface InputPlugin
	{
		void init( );
		void shutdown( );
		InputEvent grabEvent( int timeout );
		DateTime getLastEventTime( );
		int addKeyListener( InputEvent.KeyListenDelegate dlg );
		void removeKeyListener( int id );
		int addMouseListener( InputEvent.MouseListenDelegate dlg );
		void removeMouseListener( int id );
		void startInterceptKey( InputEvent.KeyEvent key, bool exclusive );
		void endInterceptKey( InputEvent.KeyEvent key );
	}

	public class Types
	{
		public enum PluginType { Input }
	}

	public class Tools
	{
		public static int toInt( string str )
		{
			int value;
			return int.TryParse( str, out value ) ? value : 0;
		}
	}

	public class InputEvent
	{
		public class KeyEvent
		{
			public string code;
			public string name;

			public KeyEvent( string code, string name )
			{
				this.code = code;
				this.name = name;
			}

			public int CompareTo( KeyEvent other )
			{
				return string.CompareOrdinal( code, other.code );
			}
		}

		public class MouseButtonEvent
		{
			public int code;
			public string name;

			public MouseButtonEvent( int code, string name )
			{
				this.code = code;
				this.name = name;
			}
		}

		public delegate void KeyListenDelegate( KeyEvent key, bool down );
		public delegate void MouseListenDelegate( MouseButtonEvent button, bool down );

		public KeyEvent key;
		public MouseButtonEvent button;

		public InputEvent( ) { }
		public InputEvent( KeyEvent key ) { this.key = key; }
		public InputEvent( MouseButtonEvent button ) { this.button = button; }
	}
}
