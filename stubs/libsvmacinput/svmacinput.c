/* Stand-in for libsvmacinput, the native OS X event tap: keyboard and mouse are lines "code type down" on standard input (type 0 a key, 1 a special key, 2 a mouse button). */
#include <stdio.h>
#include <string.h>
#include <poll.h>
#include <unistd.h>
#include <pthread.h>

#define MAX 1024

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t ended = PTHREAD_COND_INITIALIZER;
static int queue[ MAX ][ 3 ], head, count;
static int suppressed[ MAX ][ 2 ], suppressedCount;
static volatile int stop;
static int running;

int input_init( void )
{
	pthread_mutex_lock( &lock );
	head = count = suppressedCount = stop = 0;
	running = 1;
	pthread_mutex_unlock( &lock );
	return 1;
}

static int findSuppressed( int code, int type )
{
	for ( int i = 0; i < suppressedCount; i++ )
		if ( suppressed[ i ][ 0 ] == code && suppressed[ i ][ 1 ] == type )
			return i;
	return -1;
}

static void addEvent( int code, int type, int down )
{
	pthread_mutex_lock( &lock );
	if ( count < MAX )
	{
		int *e = queue[ ( head + count++ ) % MAX ];
		e[ 0 ] = code;
		e[ 1 ] = type;
		e[ 2 ] = down;
	}
	int pass = findSuppressed( code, type ) < 0;
	pthread_mutex_unlock( &lock );
	if ( pass )
	{
		printf( "passed on: %d %d %d\n", code, type, down );
		fflush( stdout );
	}
}

void input_process( void )
{
	char line[ 256 ], *start, *end, rest;
	size_t len = 0;
	int code, type, down;
	struct pollfd fd = { 0, POLLIN, 0 };
	while ( !stop )
	{
		if ( poll( &fd, 1, 50 ) <= 0 )
			continue;
		ssize_t n = read( 0, line + len, sizeof( line ) - 1 - len );
		if ( n <= 0 )
			break;
		len += n;
		for ( start = line; ( end = memchr( start, '\n', line + len - start ) ); start = end + 1 )
		{
			*end = 0;
			if ( sscanf( start, "%d %d %d %c", &code, &type, &down, &rest ) == 3 && type >= 0 && type <= 2 && ( down == 0 || down == 1 ) )
				addEvent( code, type, down );
		}
		len -= start - line;
		memmove( line, start, len );
		if ( len == sizeof( line ) - 1 )
			len = 0;
	}
	pthread_mutex_lock( &lock );
	running = 0;
	pthread_cond_broadcast( &ended );
	pthread_mutex_unlock( &lock );
}

void input_exit( void )
{
	pthread_mutex_lock( &lock );
	stop = 1;
	while ( running )
		pthread_cond_wait( &ended, &lock );
	pthread_mutex_unlock( &lock );
}

int input_getEvent( int *code, int *type, int *down )
{
	pthread_mutex_lock( &lock );
	int got = count > 0;
	if ( got )
	{
		*code = queue[ head ][ 0 ];
		*type = queue[ head ][ 1 ];
		*down = queue[ head ][ 2 ];
		head = ( head + 1 ) % MAX;
		count--;
	}
	pthread_mutex_unlock( &lock );
	return got;
}

void input_getName( int code, int type, char *name )
{
	snprintf( name, 16, "%s %d", type == 0 ? "Key" : type == 1 ? "Special" : "Button", code );
}

void input_suppress( int code, int type )
{
	pthread_mutex_lock( &lock );
	if ( findSuppressed( code, type ) < 0 && suppressedCount < MAX )
	{
		suppressed[ suppressedCount ][ 0 ] = code;
		suppressed[ suppressedCount++ ][ 1 ] = type;
	}
	pthread_mutex_unlock( &lock );
}

void input_stopsuppress( int code, int type )
{
	pthread_mutex_lock( &lock );
	int i = findSuppressed( code, type );
	if ( i >= 0 )
		memcpy( suppressed[ i ], suppressed[ --suppressedCount ], sizeof( suppressed[ i ] ) );
	pthread_mutex_unlock( &lock );
}
