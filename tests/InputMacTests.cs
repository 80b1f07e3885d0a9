/*
 * NUnit tests drive InputMac through the process's own standard input, which the fixture setup
 * replaces with a pipe. send writes lines of three numbers (code, kind, down) into it; kind 0 is a
 * key named kN, 1 a special named sN, and 2 a mouse button. Listeners append what they hear to
 * m_Heard under a lock, and expect checks that list in order. Each test gets a fresh InputMac
 * between init and shutdown, while the one pipe lasts for the whole fixture.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using NUnit.Framework;
using Quaravel.API;
using Quaravel.Plugin.MacInput;

[TestFixture]
public class InputMacTests
{
	[DllImport( "libc" )]
	private static extern int pipe( int[] fds );

	[DllImport( "libc" )]
	private static extern int dup2( int oldfd, int newfd );

	[DllImport( "libc" )]
	private static extern int write( int fd, byte[] buf, int count );

	[DllImport( "libc" )]
	private static extern int read( int fd, byte[] buf, int count );

	[DllImport( "libc" )]
	private static extern int dup( int fd );

	[DllImport( "libc" )]
	private static extern int close( int fd );

	private int m_Pipe;
	private InputMac m_Input;
	private List< string > m_Heard = new List< string >( );

	[TestFixtureSetUp]
	public void pipeStandardInput( )
	{
		int[] fds = new int[ 2 ];
		// The read end becomes descriptor 0 for the whole process, so InputMac reads whatever send
		// writes to the write end kept in m_Pipe; this runs once per fixture, so every test shares
		// the pipe.
		pipe( fds );
		dup2( fds[ 0 ], 0 );
		m_Pipe = fds[ 1 ];
	}

	[SetUp]
	public void start( )
	{
		m_Heard.Clear( );
		m_Input = new InputMac( );
		m_Input.init( );
	}

	[TearDown]
	public void stop( )
	{
		m_Input.shutdown( );
	}

	private void send( string lines )
	{
		byte[] bytes = Encoding.ASCII.GetBytes( lines );
		write( m_Pipe, bytes, bytes.Length );
	}

	private bool waitFor( Func< bool > done )
	{
		DateTime deadline = DateTime.Now.AddSeconds( 5 );
		while ( !done( ) && DateTime.Now < deadline )
			Thread.Sleep( 10 );
		return done( );
	}

	private void hear( string what )
	{
		lock ( m_Heard )
			m_Heard.Add( what );
	}

	private void expect( params string[] heard )
	{
		// Waits only for the last expected entry, then compares the whole list in order, so any
		// extra entry, such as a key that should have gone unheard, fails the test.
		waitFor( ( ) => { lock ( m_Heard ) return m_Heard.Contains( heard[ heard.Length - 1 ] ); } );
		lock ( m_Heard )
		{
			CollectionAssert.AreEqual( heard, m_Heard );
			m_Heard.Clear( );
		}
	}

	private string passedOn( Action act, string last )
	{
		int[] fds = new int[ 2 ];
		pipe( fds );
		int stdout = dup( 1 );
		// The real stdout is saved with dup first, then descriptor 1 is pointed at the pipe so
		// that whatever act causes to be printed can be read back below.
		dup2( fds[ 1 ], 1 );
		act( );
		string passed = "";
		byte[] buf = new byte[ 256 ];
		while ( !passed.EndsWith( last ) )
			passed += Encoding.ASCII.GetString( buf, 0, read( fds[ 0 ], buf, buf.Length ) );
		dup2( stdout, 1 );
		close( stdout );
		close( fds[ 0 ] );
		close( fds[ 1 ] );
		return passed;
	}

	private int listenKeys( string listener )
	{
		return m_Input.addKeyListener( ( key, down ) => hear( listener + key.code + ( down ? " down" : " up" ) ) );
	}

	[Test]
	public void interceptedKeyReachesKeyListener( )
	{
		listenKeys( "" );
		m_Input.startInterceptKey( new InputEvent.KeyEvent( "k12", "Key 12" ), true );
		// Code 13 is not intercepted, so only the k12 press and release should reach the listener.
		send( "13 0 1\n12 0 1\n13 0 0\n12 0 0\n" );
		expect( "k12 down", "k12 up" );
		InputEvent.KeyEvent s56 = new InputEvent.KeyEvent( "s56", "Special 56" );
		m_Input.startInterceptKey( s56, true );
		string passed = passedOn( ( ) =>
		{
			// 56 0 1 is the key k56, which is not intercepted and is passed on; 56 1 1 is the
			// special s56, which reaches the listener.
			send( "56 0 1\n56 1 1\n" );
			expect( "s56 down" );
			m_Input.endInterceptKey( s56 );
			send( "56 1 0\n13 0 1\n" );
		}, "13 0 1\n" );
		Assert.AreEqual( "passed on: 56 0 1\npassed on: 56 1 0\npassed on: 13 0 1\n", passed );
	}

	[Test]
	public void inputMovesLastEventTime( )
	{
		DateTime before = m_Input.getLastEventTime( );
		send( "3 2 1\n" );
		Assert.IsTrue( waitFor( ( ) => m_Input.getLastEventTime( ) > before ) );
	}

	private InputEvent grab( string line )
	{
		bool grabbed = false;
		// The line is resent every 50 ms until grabEvent returns, so a copy arrives while
		// grabEvent is waiting, whatever the thread timing.
		Thread writer = new Thread( ( ) => { while ( !grabbed ) { send( line ); Thread.Sleep( 50 ); } } );
		writer.Start( );
		InputEvent evt = m_Input.grabEvent( 5000 );
		grabbed = true;
		writer.Join( );
		return evt;
	}

	[Test]
	public void grabEventReturnsNextInputWithItsName( )
	{
		InputEvent none = m_Input.grabEvent( 200 );
		Assert.IsTrue( none.key == null && none.button == null );
		InputEvent button = grab( "5 2 1\n" );
		Assert.AreEqual( "5 Button 5", button.button.code + " " + button.button.name );
		InputEvent key = grab( "21 0 1\n" );
		Assert.AreEqual( "k21 Key 21", key.key.code + " " + key.key.name );
		InputEvent special = grab( "56 1 1\n" );
		Assert.AreEqual( "s56 Special 56", special.key.code + " " + special.key.name );
	}

	[Test]
	public void interceptionsAreCountedAndKeyListenersRemoved( )
	{
		InputEvent.KeyEvent k12 = new InputEvent.KeyEvent( "k12", "Key 12" );
		m_Input.startInterceptKey( k12, true );
		// Interceptions are counted: after two starts, one endInterceptKey leaves k12 intercepted,
		// so both listeners hear it in the order they were added.
		m_Input.startInterceptKey( k12, true );
		m_Input.startInterceptKey( new InputEvent.KeyEvent( "k13", "Key 13" ), true );
		int removed = listenKeys( "a " );
		listenKeys( "b " );
		m_Input.endInterceptKey( k12 );
		send( "12 0 1\n" );
		expect( "a k12 down", "b k12 down" );
		m_Input.endInterceptKey( k12 );
		m_Input.removeKeyListener( removed );
		// k12 is no longer intercepted, so its release goes unheard, and listener a is removed, so
		// only b hears k13.
		send( "12 0 0\n13 0 1\n" );
		expect( "b k13 down" );
	}

	[Test]
	public void mouseButtonsReachMouseListenerUntilRemoved( )
	{
		int listener = m_Input.addMouseListener( ( button, down ) => hear( "button " + button.code + ( down ? " down" : " up" ) ) );
		send( "3 2 1\n" );
		expect( "button 3 down" );
		m_Input.startInterceptKey( new InputEvent.KeyEvent( "k12", "Key 12" ), true );
		send( "3 2 0\n" );
		expect( "button 3 up" );
		m_Input.removeMouseListener( listener );
		listenKeys( "" );
		// Button 4 must go unheard after the removal; the k12 press that follows is what expect
		// waits for.
		send( "4 2 1\n12 0 1\n" );
		expect( "k12 down" );
	}
}
