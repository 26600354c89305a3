/*
 * These tests run the built make_msx_video program as a child process and check its exit codes,
 * console output and the files it writes. Run starts the process, passing it through script(1)
 * when an answer must be typed. Config writes video.cfg into a per-test temporary directory, and
 * MakeWork fills that directory with generated frames and audio. Create tests must run -preprocess
 * before -create. ExpectedVideo then rebuilds the whole output stream from clip.pre, the frames
 * and clip.bin8, and compares it byte for byte.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace make_msx_video
{
	// Each test runs the built program as its own process, since Main ends in Environment.Exit,
	// on data made in a temporary work directory.
	public class ProgramTests : IDisposable
	{
		static readonly string program = Path.Combine( AppContext.BaseDirectory, "make_msx_video.dll" );
		/// <summary>
		/// xUnit makes a new class instance for each test, so every test gets its own empty work
		/// directory.
		/// </summary>
		readonly string dir = Directory.CreateTempSubdirectory( "make_msx_video" ).FullName;

		public void Dispose()
		{
			// Recursive delete, so whatever the program wrote under the directory goes with it.
			Directory.Delete( dir, true );
		}

		// With an answer, the program gets a terminal from script(1) and the answer is typed into it.
		static (int code, string output) Run( string answer, params string[] args )
		{
			var psi = new ProcessStartInfo( "dotnet" );
			if( answer == null )
			{
				psi.ArgumentList.Add( program );
				foreach( var a in args ) psi.ArgumentList.Add( a );
			}
			else
			{
				psi.FileName = "script";
				// -e makes script return the child's exit code, which the tests assert on; -q and
				// -c keep the output to the program's own text.
				psi.ArgumentList.Add( "-qec" );
				psi.ArgumentList.Add( "dotnet \"" + program + "\" \"" + string.Join( "\" \"", args ) + "\"" );
				// The typescript goes to /dev/null, so no log file is left in the working
				// directory.
				psi.ArgumentList.Add( "/dev/null" );
				psi.RedirectStandardInput = true;
			}
			psi.RedirectStandardOutput = true;
			using var p = Process.Start( psi );
			if( answer != null )
			{
				p.StandardInput.Write( answer );
				// Closing stdin lets the program see end of input after the single answer.
				p.StandardInput.Close();
			}
			// Output is read to the end before WaitForExit, so a full pipe cannot block the child
			// while the test waits for it.
			var output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return ( p.ExitCode, output );
		}

		string Config( params string[] lines )
		{
			var path = Path.Combine( dir, "video.cfg" );
			// workdir comes first, pointing the program at the temp directory; the given lines
			// follow in order.
			File.WriteAllLines( path, new[] { "workdir=" + dir }.Concat( lines ) );
			return path;
		}

		// Frames frame0000.. with bytes that differ per frame, and audio/clip.bin.
		void MakeWork( string extension, int frames, int imageSize, int samples, int bits )
		{
			Directory.CreateDirectory( Path.Combine( dir, "graphics" ) );
			Directory.CreateDirectory( Path.Combine( dir, "audio" ) );
			for( int f = 0; f < frames; f++ )
			{
				var image = new byte[imageSize];
				// The value depends on the frame number, so frames differ; e.g. f=1, i=2 gives
				// 14+0+13 = 27.
				for( int i = 0; i < imageSize; i++ ) image[i] = (byte)( i * 7 + i / 251 + f * 13 );
				File.WriteAllBytes( Path.Combine( dir, "graphics", "frame" + f.ToString( "D4" ) + extension ), image );
			}
			var audio = new byte[samples * bits / 8];
			for( int i = 0; i < samples; i++ )
			{
				// 16-bit samples stay within -10000..10000; for i=1, 7919 % 20001 - 10000 = -2081.
				// 8-bit samples use 48 + (i*31 % 161), so they stay within 48..208.
				if( bits == 16 ) BitConverter.GetBytes( (short)( ( i * 7919 ) % 20001 - 10000 ) ).CopyTo( audio, i * 2 );
				else audio[i] = (byte)( 48 + ( i * 31 ) % 161 );
			}
			File.WriteAllBytes( Path.Combine( dir, "audio", "clip.bin" ), audio );
		}

		Dictionary<string, string> ReadPre()
		{
			// Each line is split at '=' into a key and a value; a repeated key would make
			// ToDictionary throw.
			return File.ReadAllLines( Path.Combine( dir, "clip.pre" ) ).Select( l => l.Split( '=' ) ).ToDictionary( s => s[0], s => s[1] );
		}

		[Fact]
		public void CommandLineErrorsExitWithTheirCodes()
		{
			// No arguments give exit 1 and the usage text, an unknown option after the config
			// gives 2, and a lone -check with no config path gives 3.
			var r = Run( null );
			Assert.Equal( 1, r.code );
			Assert.Contains( "Valid operations are -check", r.output );
			r = Run( null, Config(), "-draw" );
			Assert.Equal( 2, r.code );
			Assert.Contains( "Invalid option:-draw", r.output );
			Assert.Equal( 3, Run( null, "-check" ).code );
		}

		[Fact]
		public void CheckPrintsEverySetting()
		{
			// Includes a whole-line comment and a trailing comment, and -check still exits 5. The
			// expected lines end in "\n", which shows the trailing comment is not part of the
			// value.
			var r = Run( null, Config( "# a comment line", "screen=12 # trailing comment", "source_fps=29.97", "machine_freq=50",
				"screen2_ver=0", "ipf=6", "image=136:102:60:44", "audio_start_offset=3", "input_audio_bits=8", "input_audio_scaling=0" ), "-check" );
			Assert.Equal( 5, r.code );
			foreach( var line in new[] { "Source frames per second -> 29.97", "SCREEN -> 12", "Machine frequency -> 50", "Screen 2 file version -> 0",
				"Interrupts per frame -> 6", "Output image geometry -> 136x102 @ (60;44)", "Audio start offset -> 3", "Input audio bits -> 8",
				"Input audio scaling -> 0" } )
				Assert.Contains( line + "\n", r.output );
		}

		[Theory]
		[InlineData( "screen=5", "Invalid input \"5\" for field \"screen\"" )]
		[InlineData( "colour=3", "Invalid input \"3\" for field \"colour\"" )]
		[InlineData( "screen=12\nimage=136:102:62:44", "must be multiple of 4" )]
		[InlineData( "screen=8\nipf=6\nimage=136:103:0:0", "Number of lines must be even number" )]
		[InlineData( "screen=8\nipf=5\nimage=256:192:0:0", "Possibly wrong image geometry for given IPF" )]
		public void CheckRejectsBadSettings( string lines, string message )
		{
			// The InlineData packs several config lines into one string, split back here; every
			// bad setting exits 4.
			var r = Run( null, Config( lines.Split( '\n' ) ), "-check" );
			Assert.Equal( 4, r.code );
			Assert.Contains( message, r.output );
		}

		[Fact]
		public void CleanupCreatesFoldersAndDeletesOnlyWhenConfirmed()
		{
			var cfg = Config( "screen=8" );
			// With nothing to delete, cleanup exits 0 without asking and creates the graphics and
			// audio folders.
			Assert.Equal( 0, Run( null, cfg, "-cleanup" ).code );
			Assert.True( Directory.Exists( Path.Combine( dir, "graphics" ) ) );
			Assert.True( Directory.Exists( Path.Combine( dir, "audio" ) ) );

			var generated = new[] { "graphics/frame0000.sc8", "graphics/frame0000.bmp", "audio/clip.bin", "audio/clip.bin8", "clip.sc8", "clip.pre" };
			// Each file holds two bytes, so the six files total 12. The .sc2 frame is not among
			// the files listed for deletion with screen=8, and it is still there after cleanup.
			foreach( var f in generated ) File.WriteAllText( Path.Combine( dir, f ), "12" );
			File.WriteAllText( Path.Combine( dir, "graphics/frame0000.sc2" ), "kept" );

			// Answering n exits 6 and leaves every file in place.
			var r = Run( "n", cfg, "-cleanup" );
			Assert.Equal( 6, r.code );
			Assert.Contains( "1 (2 bytes) *.sc8 and 1 (2 bytes) *.bmp files will be removed from " + dir + "/graphics/", r.output );
			Assert.Contains( "2 (4 bytes) *.bin* files will be removed from " + dir + "/audio/", r.output );
			Assert.Contains( "Total data size is 12. Confirm deletion (y/n)?", r.output );
			Assert.All( generated, f => Assert.True( File.Exists( Path.Combine( dir, f ) ) ) );

			r = Run( "y", cfg, "-cleanup" );
			Assert.Equal( 0, r.code );
			Assert.Contains( "Cleanup complete.", r.output );
			Assert.All( generated, f => Assert.False( File.Exists( Path.Combine( dir, f ) ) ) );
			Assert.True( File.Exists( Path.Combine( dir, "graphics/frame0000.sc2" ) ) );
		}

		[Theory]
		[InlineData( 16 )]
		[InlineData( 8 )]
		public void PreprocessScalesAudioAndWritesPreFile( int bits )
		{
			var samples = 20000;
			// Three 10-byte frames are enough here, since the expected values below depend only on
			// the frame count and the audio.
			MakeWork( ".sc8", 3, 10, samples, bits );
			// A gap in the numbering ends the frame sequence.
			File.WriteAllText( Path.Combine( dir, "graphics", "frame0004.sc8" ), "" );
			var r = Run( null, Config( "screen=8", "ipf=6", "image=136:102:0:0", "input_audio_bits=" + bits ), "-preprocess" );
			Assert.Equal( 0, r.code );

			var input = File.ReadAllBytes( Path.Combine( dir, "audio", "clip.bin" ) );
			var values = new int[samples];
			for( int i = 0; i < samples; i++ ) values[i] = bits == 16 ? BitConverter.ToInt16( input, i * 2 ) : input[i] - 128;
			double peak = values.Max( v => Math.Abs( v ) );
			// The largest absolute sample maps to just under full scale. For 8-bit input the
			// values are -80..80, so the factor is 126/80 = 1.575 and 80 becomes 254. For 16-bit
			// input, -10000 becomes about 1.004 and rounds to 1.
			var factor = bits == 16 ? 0x7eff / peak / 256 : 126 / peak;
			var expected = values.Select( v => (byte)Math.Round( v * factor + 128, MidpointRounding.ToEven ) ).ToArray();
			Assert.Equal( expected, File.ReadAllBytes( Path.Combine( dir, "audio", "clip.bin8" ) ) );

			var frameRate = 59.92274340431231 / 6;
			var packetSize = 22050 / frameRate;
			var pre = ReadPre();
			Assert.Equal( frameRate, double.Parse( pre["frame_rate"], CultureInfo.InvariantCulture ) );
			// The frame count divided by the number of audio packets the samples fill.
			Assert.Equal( 3 / ( samples / packetSize ), double.Parse( pre["frames_per_audio_packet"], CultureInfo.InvariantCulture ) );
			Assert.Equal( "3", pre["frame_count"] );
			Assert.Equal( packetSize, double.Parse( pre["audio_packet_size"], CultureInfo.InvariantCulture ) );
			Assert.Equal( "frame", pre["filename_pre"] );
			Assert.Equal( "4", pre["filename_digits"] );
			// With no audio_start_offset line, the expected offset is two frames' worth of bytes,
			// truncated.
			Assert.Equal( ( (long)( 2 / frameRate * 22050 ) ).ToString(), pre["audio_offset_bytes"] );
		}

		[Fact]
		public void PreprocessWithoutAudioFileExits5()
		{
			Directory.CreateDirectory( Path.Combine( dir, "audio" ) );
			var r = Run( null, Config(), "-preprocess" );
			Assert.Equal( 5, r.code );
			Assert.Contains( "ERROR: no audio file was found.", r.output );
		}

		// The video stream as the .pre values, the frames and the .bin8 audio describe it.
		byte[] ExpectedVideo( int screen, int version, int freq, int xSize, int ySize, int xPos, int yPos )
		{
			var pre = ReadPre();
			var frameStep = double.Parse( pre["frames_per_audio_packet"], CultureInfo.InvariantCulture );
			var frameCount = double.Parse( pre["frame_count"], CultureInfo.InvariantCulture );
			var packetSize = double.Parse( pre["audio_packet_size"], CultureInfo.InvariantCulture );
			var offset = long.Parse( pre["audio_offset_bytes"] );
			var audio = File.ReadAllBytes( Path.Combine( dir, "audio", "clip.bin8" ) );
			// The screen number in hex gives ".sc8" or ".sc2".
			var extension = ".sc" + screen.ToString( "x" );
			long audioPtr = 0;
			var o = new List<byte>();
			// Stream positions before the offset, and positions past the end of the audio, are
			// filled with 0x80.
			Action<int> addAudio = n => { for( int i = 0; i < n; i++, audioPtr++ ) o.Add( audioPtr >= offset && audioPtr - offset < audio.Length ? audio[audioPtr - offset] : (byte)0x80 ); };

			o.Add( (byte)( screen == 2 && version == 1 ? 0xFB : 0xFC ) );
			// At 50 the screen byte gets its top bit set, so screen 8 becomes 0x88.
			o.Add( (byte)( freq == 50 ? screen | 0x80 : screen ) );
			o.Add( (byte)( screen == 2 ? 32 : xSize & 0xff ) );
			o.Add( (byte)( screen == 2 ? 24 : ySize ) );
			// The stream starts with 16384 audio bytes, and accumulated starts there too, so the
			// packet floors continue from that point.
			addAudio( 16384 );
			var page = 0;
			var accumulated = 16384.0;
			// f moves in fractional steps and the frame used is its floor, so a frame can repeat;
			// with step 0.8 the frames are 0, 0, 1, 2, 3.
			for( var f = 0.0; f < frameCount; f += frameStep )
			{
				var image = File.ReadAllBytes( Path.Combine( dir, "graphics", "frame" + ( (int)f ).ToString( "D4" ) + extension ) );
				// Audio owed is taken from the floors of the running total, so rounding never drifts.
				var owed = (int)Math.Floor( accumulated + packetSize ) - (int)Math.Floor( accumulated );
				// For example, with packetSize 2207.5 the first packet owes 18591 - 16384 = 2207
				// and the next owes 20799 - 18591 = 2208.
				accumulated += packetSize;
				// Version 0 copies the two 6144-byte tables whole, with no marker byte.
				if( screen == 2 && version == 0 )
					o.AddRange( image.Skip( 7 ).Take( 6144 ).Concat( image.Skip( 0x2007 ).Take( 6144 ) ) );
				else if( screen == 2 )
				{
					// Version 1 writes the 0xFB marker, then 24 rows, each taking 256 bytes from
					// each table in turn.
					o.Add( 0xFB );
					for( int row = 0; row < 24; row++ )
						o.AddRange( image.Skip( 7 + row * 256 ).Take( 256 ).Concat( image.Skip( 0x2007 + row * 256 ).Take( 256 ) ) );
				}
				else
				{
					o.Add( 0xFC );
					for( int line = 0; line < ySize; line++ )
					{
						var address = ( yPos + line ) * 256 + xPos;
						o.AddRange( new[] { (byte)( page * 4 + address / 0x4000 ), (byte)0x8E, (byte)( address % 256 ), (byte)( address / 256 % 64 + 0x40 ) } );
						addAudio( 4 );
						// The four audio bytes written with each line are counted against the
						// packet's audio.
						owed -= 4;
						o.AddRange( image.Skip( 7 + line * 256 ).Take( xSize ) );
					}
					o.AddRange( new[] { (byte)( page * 32 + 31 ), (byte)0x82 } );
					// Pages alternate between 0 and 1 from frame to frame.
					page ^= 1;
				}
				// The 32 palette bytes of a screen 2 image.
				if( screen == 2 ) o.AddRange( image.Skip( 7047 ).Take( 32 ) );
				// The remaining audio count is written as two bytes, low byte first, followed by
				// that many bytes.
				o.Add( (byte)( owed & 0xff ) );
				o.Add( (byte)( owed >> 8 ) );
				addAudio( owed );
			}
			// A single zero byte ends the stream.
			o.Add( 0 );
			return o.ToArray();
		}

		[Fact]
		public void CreateWritesScreen8Video()
		{
			// 40000 samples: more than the first 32 KB audio chunk, so the next chunk is read too.
			MakeWork( ".sc8", 4, 7 + 256 * 192, 40000, 16 );
			var cfg = Config( "screen=8", "image=136:102:60:44" );
			Assert.Equal( 0, Run( null, cfg, "-preprocess" ).code );
			Assert.Equal( 0, Run( null, cfg, "-create" ).code );
			// The version argument matters only for screen 2, so 1 here has no effect.
			Assert.Equal( ExpectedVideo( 8, 1, 60, 136, 102, 60, 44 ), File.ReadAllBytes( Path.Combine( dir, "clip.sc8" ) ) );
		}

		[Theory]
		[InlineData( 1, 60, 33000 )]
		[InlineData( 0, 50, 33000 )]
		// Audio shorter than the first 32 KB chunk.
		[InlineData( 1, 60, 20000 )]
		public void CreateWritesScreen2Video( int version, int freq, int samples )
		{
			// 7 + 0x3800 reaches exactly the end of the second table at 0x2007 + 6144, and it also
			// covers the palette bytes.
			MakeWork( ".sc2", 3, 7 + 0x3800, samples, 16 );
			// The config has no screen line, yet clip.sc2 is expected, so screen 2 is what the
			// program uses here.
			var cfg = Config( "screen2_ver=" + version, "machine_freq=" + freq );
			Assert.Equal( 0, Run( null, cfg, "-preprocess" ).code );
			Assert.Equal( 0, Run( null, cfg, "-create" ).code );
			Assert.Equal( ExpectedVideo( 2, version, freq, 256, 192, 0, 0 ), File.ReadAllBytes( Path.Combine( dir, "clip.sc2" ) ) );
		}
	}
}
