/*
 * Builds one video file from a numbered series of image files and one raw audio file, driven by a
 * text configuration file and an operation flag. Main parses the arguments and the configuration
 * into static fields, checks the image geometry, then runs one operation. Check prints the
 * settings. Cleanup deletes generated files after the user confirms. Preprocess scales the audio
 * into a ".bin8" file and writes a ".pre" summary of frame and audio packet counts. Create reads
 * that ".pre" file and interleaves image data with audio bytes, so preprocess must run first;
 * GetAudioByte and ReadBuffer share the static audio stream, buffer and pointers that create sets
 * up.
 */
using System;
using System.IO;
using System.Threading;
using System.Globalization;

namespace make_msx_video
{
    /// <summary>
    /// All state lives in static fields that Main, GetAudioByte and Preprocess share.
    /// </summary>
    class Program
    {
		/// <summary>
		/// Printed when no arguments are given, after which the process exits with code 1.
		/// </summary>
		const string info = "Please provide configuration file name and operation to be performed. " +
			"Valid operations are -check (check configuration), -cleanup (clean all images, audio, " +
			"and output video files), -preprocess (check video files against audio file), and -create " +
			"(finish creation of the video).";

		/// <summary>
		/// 1 is cleanup, 2 preprocess, 3 create and 4 check; if it is still 0 after parsing, Main
		/// exits with code 3.
		/// </summary>
		static int operation = 0;

		/// <summary>
		/// Subdirectory names relative to workdir; Main appends the directory separator to them
		/// once, after the configuration is read.
		/// </summary>
		static string graphicsDir = "graphics";
		static string audioDir = "audio";
		/// <summary>
		/// Starts as the current directory unless the "workdir" key overrides it, and gets a
		/// trailing separator so plain concatenation forms paths.
		/// </summary>
		static string workdir = "";
		/// <summary>
		/// Reused for several jobs: argument index, digit counting, progress pacing, and the write
		/// offset inside dataBuffer during create.
		/// </summary>
		static int counter;
		
		/// <summary>
		/// These defaults hold when a key is missing; each key's parser resets its field before
		/// TryParse, so an unparsable value leaves that reset value (0 for screen), which then
		/// fails validation.
		/// </summary>
		static double source_fps = 25;
		static int screen = 2;
		static int machine_freq = 60;
		static int screen2_ver = 1;
		/// <summary>
		/// Valid from 5 to 18; for screens 8 and 12 it divides the output frame rate and limits the
		/// image area.
		/// </summary>
		static int IPF = 5;
		/// <summary>
		/// Full 256x192 at the origin by default; the "image" key first resets these to 136x102 at
		/// (60,45) and then overrides whichever parts it supplies.
		/// </summary>
		static int x_size = 256;
		static int y_size = 192;
		static int x_pos = 0;
		static int y_pos = 0;
		/// <summary>
		/// Delay measured in output frames, converted to audio bytes in preprocess (e.g. 2 frames
		/// at a frame rate of 10 gives 4410 bytes).
		/// </summary>
		static int audio_start_offset = 2;
		static int input_audio_bits = 16;
		static int input_audio_scaling = 1;

		static string configFileName;
		static bool invalidValue;
		/// <summary>
		/// Reused: input audio length in preprocess, per-pattern byte totals in cleanup, and the
		/// ".bin8" length in create.
		/// </summary>
		static long fileSize;
		static long totalSize;

		static long numberOfSamples;
		/// <summary>
		/// Signed sample peaks gathered by the measuring pass of Preprocess; case 2 resets both to
		/// 0 before that pass.
		/// </summary>
		static long minVal, maxVal;
		
		/// <summary>
		/// Multiplier that Preprocess applies to every sample; the measuring pass sets it and the
		/// writing pass uses it.
		/// </summary>
		static double audioFactor;

		static DirectoryInfo dirinfo1, dirinfo2;
		static FileInfo[] fileinfo1, fileinfo2;

		/// <summary>
		/// audioSizeCounter counts ".bin8" bytes not yet loaded into audioBuffer; audioOffsetBytes
		/// is how many silent bytes come before the real audio.
		/// </summary>
		static long audioSizeCounter, audioOffsetBytes;

		/// <summary>
		/// Output position counted in audio bytes, including padding; GetAudioByte advances it on
		/// every call.
		/// </summary>
		static long audioPtr;
		static FileStream audioFile;
		/// <summary>
		/// Index of the next unread byte in the 32 KB audioBuffer.
		/// </summary>
		static int audioChunkPtr;
		static byte[] audioBuffer;
		static byte[] dataBuffer;
		static byte[] frameBuffer;
		/// <summary>
		/// frameCount is the number of source images and frameStep the fractional image advance per
		/// output frame, both read from the ".pre" file.
		/// </summary>
		static double frameCount, frameStep;

		/// <summary>
		/// Returns the next byte of the output audio stream. Only positions inside the window from
		/// audioOffsetBytes to audioOffsetBytes + fileSize take bytes from the file. Positions
		/// before or after it return 0x80, the midpoint of the unsigned 8-bit samples that
		/// Preprocess writes. With an offset of 4410, the first 4410 calls return 0x80 and call
		/// 4411 returns the first file byte. When the byte at index 0x7fff has been used, the whole
		/// buffer is refilled from audioFile, so the next call starts at index 0 of fresh data.
		/// </summary>
		static byte GetAudioByte()
		{
			var rv = (byte)0x80;
			if( audioPtr >= audioOffsetBytes && audioPtr < (fileSize + audioOffsetBytes) )
			{
				rv = audioBuffer[audioChunkPtr];
				if( audioChunkPtr == 0x7fff )
				{
					audioChunkPtr = 0;
					var bytesToRead = ( audioSizeCounter >= 0x8000 ) ? 0x8000 : (int)audioSizeCounter;
					ReadBuffer( audioFile, audioBuffer, bytesToRead );
					audioSizeCounter -= bytesToRead;
				}
				else audioChunkPtr++;
			}
			// This advances even for padding bytes, so the window check counts output positions,
			// not file positions.
			audioPtr++;
			return rv;
		}

		/// <summary>
		/// FileStream.Read may return fewer bytes than asked for, so this loops until len bytes
		/// are in buf, or until a zero-byte read shows that the end of the file was reached.
		/// </summary>
		static void ReadBuffer( FileStream fi, byte[] buf, int len )
		{
			int localCounter = 0;
			int rem = len;
			while( rem > 0 )
			{
				var bytesRead = fi.Read( buf, localCounter, rem );
				// A zero-byte read means end of stream; the rest of buf keeps whatever it held
				// before.
				if( bytesRead == 0 ) break;
				rem -= bytesRead;
				localCounter += bytesRead;
			}
		}

		/// <summary>
		/// Runs in two passes over the raw audio. With writeOutput false it only measures the peak into
		/// minVal and maxVal, then sets audioFactor. With writeOutput true it writes fn + "8": unsigned
		/// 8-bit samples scaled by audioFactor. The measuring pass must run first, because the
		/// writing pass depends on the factor it produces.
		/// </summary>
		static void Preprocess( bool writeOutput, long inputFileSize, string message, string fn )
		{
			Int32 localPtr, bytesRead;
			var localFileSize = inputFileSize;
			// One output byte per input sample: a 16384-byte input block holds 8192 samples at 16
			// bits or 16384 at 8 bits.
			Int32 localBufferSize = ( input_audio_bits == 16 ) ? 16384>>1 : 16384;
			
			var inputBuffer = new byte[16384];
			var outputBuffer = new byte[localBufferSize];
			
			// Progress is shown as bytesReadCounter divided by this value, so it reaches 100 on
			// the last block.
			var onePercent = ( (double)inputFileSize / 100 );
			int repcount = 0;
			long bytesReadCounter = 0;
			
			FileStream fi = new FileStream(fn, FileMode.Open);
			FileStream fo = null;
			if( writeOutput == true ) 
			{
				if( File.Exists( fn + "8" ) ) File.Delete( fn + "8" );
				fo = new FileStream( fn + "8", FileMode.Create );
			}
            while ( localFileSize > 0 )
            {
				// The last block may be shorter than 16384 bytes.
				if( localFileSize < 16384 ) bytesRead = (int)localFileSize;
				else bytesRead = 16384;
				
				ReadBuffer( fi, inputBuffer, bytesRead );
				localFileSize -= bytesRead;
				
				// Every slot of the buffer is converted, but only the first bytesRead output bytes
				// (adjusted below) are written for this block.
				for( localPtr = 0; localPtr < localBufferSize; localPtr++ )
				{
					Int16 val;

					if( input_audio_bits == 16 )
					{
						// Two input bytes form each sample. For a peak of 16000 the factor is
						// 0x7eff/16000 ≈ 2.032, so 16000 maps to 126.996 + 128, which rounds to
						// 255, and -16000 maps to 1.
						val = BitConverter.ToInt16( inputBuffer, localPtr<<1 );
						outputBuffer[localPtr] = Convert.ToByte( ( val * audioFactor / 256 ) + 128 );
					}
					else
					{
						// 8-bit input is unsigned and centred on 128; subtracting 128 before
						// scaling keeps the centre fixed, and a factor of 126/peak maps the peaks
						// to 2 and 254.
						val = inputBuffer[localPtr];
						outputBuffer[localPtr] = Convert.ToByte( ( ( val - 128 ) * audioFactor ) + 128 );
					}

					if( writeOutput == false )
					{
						// The measuring pass records signed peaks, so 8-bit samples are first
						// shifted down by 0x80.
						if( input_audio_bits == 8 ) val -= 0x80;
						if( val > maxVal ) maxVal = val;
						if( val < minVal ) minVal = val;
					}
				}
				
				bytesReadCounter += bytesRead;

				// A progress line is printed once every 64 blocks, overwriting itself with a
				// carriage return.
				if( repcount >= 63 )
				{
					repcount = 0;
					Console.Write( message + "... " + ( (int)( bytesReadCounter / onePercent ) ).ToString() + "%" +
						" (" + minVal.ToString() + "/" + maxVal.ToString() + ")" + "\r" );
				}
				else repcount++;
				
				// For 16-bit input this turns the byte count into the sample count, which is the
				// number of output bytes.
				if( input_audio_bits == 16 ) bytesRead >>= 1;
				
				if( writeOutput == true ) fo.Write( outputBuffer, 0, bytesRead );
            }
            fi.Close();
			if( writeOutput == true ) fo.Close();
			else
			{
				// The factor maps the larger of |min| and |max| to 0x7eff for 16-bit or 126 for
				// 8-bit; a silent file keeps a factor of 1, so no division by zero occurs.
				audioFactor = maxVal > -minVal ? maxVal : -minVal;
				if( audioFactor != 0 )
				{
					if( input_audio_bits == 16 )
						audioFactor = 0x7eff / audioFactor;
					else
						audioFactor = 126 / audioFactor;
				}
				else audioFactor = 1;
			}
		}

        static void Main(string[] args)
        {
			// Uses '.' as the decimal separator, so doubles written to the ".pre" file match the
			// invariant-culture parsing in create.
			CultureInfo cultureInfo = new CultureInfo("en-US");
			cultureInfo.NumberFormat.NumberDecimalSeparator = ".";
			Thread.CurrentThread.CurrentCulture = cultureInfo;
			Thread.CurrentThread.CurrentUICulture = cultureInfo;

			Console.WriteLine( "MAKE-MSX-VIDEO application developed by Alex Sample, build 20200117" );
			
			if( args.Length == 0 )
			{
				Console.WriteLine( info );
				Environment.Exit( 1 );
			}

			workdir = Directory.GetCurrentDirectory();
			operation = 0;
			configFileName = null;

			counter = 0;
			// An argument starting with '-' selects the operation and any other argument becomes
			// the config file name; for either, the last one given wins, and an unknown flag exits
			// with code 2.
			while( counter < args.Length )
			{
				if( args[counter][0] == '-' )
				{
					if( string.Equals( args[counter], "-cleanup", StringComparison.OrdinalIgnoreCase ) )
						operation = 1;
					else if( string.Equals( args[counter], "-preprocess", StringComparison.OrdinalIgnoreCase ) )
						operation = 2;
					else if( string.Equals( args[counter], "-create", StringComparison.OrdinalIgnoreCase ) )
						operation = 3;
					else if( string.Equals( args[counter], "-check", StringComparison.OrdinalIgnoreCase ) )
						operation = 4;
					else
					{
						Console.Write( "Invalid option:" );
						Console.WriteLine( args[counter] );
						Environment.Exit( 2 );
					}
				}
				else
				{
					configFileName = args[counter];
				}
				counter++;
			}
			
			if( operation == 0 || configFileName == null )
			{
				Console.WriteLine( "Invalid input parameters" );
				Environment.Exit( 3 );
			}
			
			Console.WriteLine("Reading configuration file.");
			
			var fsConfig = new FileStream( configFileName, FileMode.Open, FileAccess.Read, FileShare.Read );
			if( fsConfig == null )
			{
				Console.WriteLine( "Error operning config file" );
				Environment.Exit( 3 );
			}
			var srConfig = new StreamReader(fsConfig);
			// Text before '#' is split on '=' into key and value, and lines without '=' are
			// skipped. Keys match without case but are not trimmed, so spaces around '=' make a
			// key unknown.
			while( srConfig.EndOfStream == false )
			{
				var lineSplit = srConfig.ReadLine().Split('#');
				var fldSplit = lineSplit[0].Split('=');
				if( fldSplit.Length >= 2 )
				{
					invalidValue = false;
					if( fldSplit[0][0] != '#' )
					{
						// workdir and screen are read for every operation; workdir changes only
						// when a value is given.
						if( string.Equals( fldSplit[0], "workdir", StringComparison.OrdinalIgnoreCase ) )
						{
							if( ( fldSplit.Length > 1 ) && ( fldSplit[1].Length > 0 ) )
								workdir = fldSplit[1];
						}
						else if( string.Equals( fldSplit[0], "screen", StringComparison.OrdinalIgnoreCase ) )
						{
							screen = 0;
							Int32.TryParse(fldSplit[1], out screen);
							if( screen != 2 && screen != 8 && screen != 12 )
								invalidValue = true;
						}
						else if( operation != 1 )
						{
							if( string.Equals( fldSplit[0], "source_fps", StringComparison.OrdinalIgnoreCase ) )
							{
								// Parsed with the invariant culture; zero or unparsable values are
								// rejected. Only the duration report in preprocess uses this
								// value.
								source_fps = 0;
								Double.TryParse(
									fldSplit[1],
									NumberStyles.Float,
									CultureInfo.InvariantCulture,
									out source_fps);
								if( source_fps == 0 ) invalidValue = true;
							}
							else if( string.Equals( fldSplit[0], "machine_freq", StringComparison.OrdinalIgnoreCase ) )
							{
								machine_freq = 0;
								Int32.TryParse(fldSplit[1], out machine_freq);
								if( machine_freq != 50 && machine_freq != 60 )
									invalidValue = true;
							}
							else if( string.Equals( fldSplit[0], "screen2_ver", StringComparison.OrdinalIgnoreCase ) )
							{
								screen2_ver = 1;
								Int32.TryParse(fldSplit[1], out screen2_ver);
								if( screen2_ver != 0 && screen2_ver != 1 )
									invalidValue = true;
							}
							else if( string.Equals( fldSplit[0], "ipf", StringComparison.OrdinalIgnoreCase ) )
							{
								IPF = 1;
								Int32.TryParse(fldSplit[1], out IPF);
								if( IPF < 5 || IPF > 18 ) invalidValue = true;
							}
							else if( string.Equals( fldSplit[0], "image", StringComparison.OrdinalIgnoreCase ) )
							{
								x_size = 136;
								y_size = 102;
								x_pos = 60;
								y_pos = 45;

								// The format is "x:y:xpos:ypos". The position limits use the sizes
								// parsed just before them, so the image stays inside 256x192; for
								// example, "200:150:40:20" passes because 40 ≤ 56 and 20 ≤ 42.
								var imgSplit = fldSplit[1].Split(':');
								if( imgSplit.Length >= 1 )
								{
									Int32.TryParse(imgSplit[0], out x_size);
									if( x_size > 256 || x_size < 136 ) invalidValue = true;
								}
								if( imgSplit.Length >= 2 )
								{
									Int32.TryParse(imgSplit[1], out y_size);
									if( y_size > 192 || y_size < 102 ) invalidValue = true;
								}
								if( imgSplit.Length >= 3 )
								{
									Int32.TryParse(imgSplit[2], out x_pos);
									if( x_pos > 256 - x_size || x_pos < 0 ) invalidValue = true;
								}
								if( imgSplit.Length >= 4 )
								{
									Int32.TryParse(imgSplit[3], out y_pos);
									if( y_pos > 192 - y_size || y_pos < 0 ) invalidValue = true;
								}
							}
							else if( string.Equals( fldSplit[0], "audio_start_offset", StringComparison.OrdinalIgnoreCase ) )
							{
								audio_start_offset = 2;
								Int32.TryParse(fldSplit[1], out audio_start_offset);
								if( audio_start_offset < 0 ) invalidValue = true;
							}
							else if( string.Equals( fldSplit[0], "input_audio_bits", StringComparison.OrdinalIgnoreCase ) )
							{
								input_audio_bits = 16;
								Int32.TryParse(fldSplit[1], out input_audio_bits);
								if( input_audio_bits != 8 && input_audio_bits != 16) invalidValue = true;
							}
							else if( string.Equals( fldSplit[0], "input_audio_scaling", StringComparison.OrdinalIgnoreCase ) )
							{
								input_audio_scaling = 1;
								Int32.TryParse(fldSplit[1], out input_audio_scaling);
								if( input_audio_scaling != 0 && input_audio_scaling != 1) invalidValue = true;
							}
							else invalidValue = true;
						}
					}
					// Any rejected value prints the field and value and exits with code 4.
					if( invalidValue == true )
					{
						Console.Write( "Invalid input \"" + fldSplit[1] + "\" for field \"" + fldSplit[0] + "\"" );
						Environment.Exit( 4 );
					}
				}
			}
			srConfig.Close();
			fsConfig.Close();
			
			Console.WriteLine( "Configuration file was read successfully." );

			// Geometry cross-checks are skipped for cleanup.
			if( operation != 1 )
			{
				if( screen == 2 )
				{
					// Screen 2 needs the full frame, so any "image" key must state 256:192.
					if( x_size != 256 || y_size != 192 )
					{
						Console.Write( "ERROR: Wrong image geometry for screen 2 video" );
						Environment.Exit( 4 );
					}
				}
				if( screen == 8 || screen == 12 )
				{
					// Limits pixels per interrupt: 256x192 at IPF 5 gives 9830 and fails, while at
					// IPF 18 it gives 2730 and passes; 136x102 at IPF 5 gives 2774.
					if( ( ( x_size * y_size ) / IPF ) > 2800 )
					{
						Console.Write( "ERROR: Possibly wrong image geometry for given IPF" );
						Environment.Exit( 4 );
					}
				}
				if( screen == 12 )
				{
					if( ( x_pos & 3 ) != 0 )
					{
						Console.Write( "ERROR: Wrong position of image for screen 12 video, must be multiple of 4" );
						Environment.Exit( 4 );
					}
				}
				if( ( y_size & 1 ) != 0 )
				{
					Console.Write( "ERROR: Number of lines must be even number" );
					Environment.Exit( 4 );
				}
			}
			
			// Adds a trailing separator so workdir + graphicsDir + file name forms a valid path.
			if( workdir[workdir.Length-1] != Path.DirectorySeparatorChar )
				workdir = workdir + Path.DirectorySeparatorChar;
			graphicsDir = graphicsDir + Path.DirectorySeparatorChar;
			audioDir = audioDir + Path.DirectorySeparatorChar;

			Console.WriteLine( "Current working directory -> " + workdir + "\r\n" );
			
			if( !Directory.Exists( workdir ) )
			{
				Console.WriteLine( "ERROR: work directory does not exist." );
				Environment.Exit( 5 );
			}
			
			// The screen number in hex forms the extension: 2 gives ".sc2", 8 ".sc8" and 12
			// ".scc".
			string extension = ".sc" + screen.ToString("x");
			switch(operation)
			{
				case 4:
					Console.Write("Configuration check for processing:\r\nSource frames per second -> ");
					Console.WriteLine(source_fps.ToString());
					Console.Write("SCREEN -> ");
					Console.WriteLine(screen.ToString());
					Console.Write("Machine frequency -> ");
					Console.WriteLine(machine_freq.ToString());
					Console.Write("Screen 2 file version -> ");
					Console.WriteLine(screen2_ver.ToString());
					Console.Write("Interrupts per frame -> ");
					Console.WriteLine(IPF.ToString());
					Console.Write("Output image geometry -> ");
					Console.Write(x_size.ToString()); Console.Write("x"); Console.Write(y_size.ToString());
					Console.Write(" @ ("); Console.Write(x_pos.ToString()); Console.Write(";"); Console.Write(y_pos.ToString()); Console.WriteLine(")");
					Console.Write("Audio start offset -> ");
					Console.WriteLine(audio_start_offset.ToString());
					Console.Write("Input audio bits -> ");
					Console.WriteLine(input_audio_bits.ToString());
					Console.Write("Input audio scaling -> ");
					Console.WriteLine(input_audio_scaling.ToString());
					
					// Exits with code 5 after printing, so the break is never reached.
					Environment.Exit(5);
					break;
					
				// The first pass only lists and sums what would be removed and creates any missing
				// subdirectory; nothing is deleted until the user answers.
				case 1:
				
					totalSize = 0;
					if( !Directory.Exists( workdir + graphicsDir ) )
					{
						Console.WriteLine("Creating subdirectory" + workdir + graphicsDir);
						Directory.CreateDirectory( workdir + graphicsDir );
					}
					else
					{
						
						fileSize = 0;
						dirinfo1 = new DirectoryInfo( workdir + graphicsDir );
						fileinfo1 = dirinfo1.GetFiles( "*" + extension );
						foreach( var f in fileinfo1 )
						{
							fileSize += f.Length;
						}
						totalSize += fileSize;

						if( fileinfo1.Length != 0 )
						{
							Console.Write( fileinfo1.Length );
							Console.Write( " (" );
							Console.Write( string.Format("{0:n0}", fileSize) );
							Console.Write( " bytes) *" + extension );
						}
						
						fileSize = 0;
						dirinfo2 = new DirectoryInfo( workdir + graphicsDir );
						fileinfo2 = dirinfo2.GetFiles( "*.bmp" );
						foreach( var f in fileinfo2 )
						{
							fileSize += f.Length;
						}
						totalSize += fileSize;

						if( fileinfo1.Length != 0 && fileinfo2.Length != 0 )
						{
							Console.Write( " and " );
						}
						
						if( fileinfo2.Length != 0 )
						{
							Console.Write( fileinfo2.Length );
							Console.Write( " (" );
							Console.Write( string.Format("{0:n0}", fileSize) );
							Console.Write( " bytes) *.bmp" );
						}
						if( ( fileinfo2.Length != 0 ) ||
							( fileinfo1.Length != 0 ) ) 
						{
							Console.WriteLine( " files will be removed from " + workdir + graphicsDir );
						}
					}
					
					if( !Directory.Exists( workdir + audioDir ) )
					{
						Console.WriteLine("Creating subdirectory" + workdir + audioDir);
						Directory.CreateDirectory( workdir + audioDir );
					}
					else
					{
						fileSize = 0;
						dirinfo1 = new DirectoryInfo( workdir + audioDir );
						// "*.bin*" matches the source ".bin" audio as well as the generated
						// ".bin8".
						fileinfo1 = dirinfo1.GetFiles( "*.bin*" );
						foreach( var f in fileinfo1 )
						{
							fileSize += f.Length;
						}
						totalSize += fileSize;

						if( fileinfo1.Length != 0 )
						{
							Console.Write( fileinfo1.Length );
							Console.Write( " (" );
							Console.Write( string.Format("{0:n0}", fileSize) );
							Console.WriteLine( " bytes) *.bin*" + " files will be removed from " + workdir + audioDir );
						}
					}
					fileSize = 0;
					dirinfo1 = new DirectoryInfo( workdir );
					fileinfo1 = dirinfo1.GetFiles( "*" + extension );
					foreach( var f in fileinfo1 )
					{
						fileSize += f.Length;
					}
					totalSize += fileSize;

					if( fileinfo1.Length != 0 )
					{
						Console.Write( fileinfo1.Length );
						Console.Write( " (" );
						Console.Write( string.Format("{0:n0}", fileSize) );
						Console.Write( " bytes) *" + extension );
					}
						
					fileSize = 0;
					dirinfo2 = new DirectoryInfo( workdir );
					fileinfo2 = dirinfo2.GetFiles( "*.pre" );
					foreach( var f in fileinfo2 )
					{
						fileSize += f.Length;
					}
					totalSize += fileSize;

					if( fileinfo1.Length != 0 && fileinfo2.Length != 0 )
					{
						Console.Write( " and " );
					}
						
					if( fileinfo2.Length != 0 )
					{
						Console.Write( fileinfo2.Length );
						Console.Write( " (" );
						Console.Write( string.Format("{0:n0}", fileSize) );
						Console.Write( " bytes) *.pre" );
					}
					if( ( fileinfo2.Length != 0 ) ||
						( fileinfo1.Length != 0 ) ) 
					{
						Console.WriteLine( " files will be removed from work directory" );
					}

					// Nothing is asked when no files were found; any key other than y or Y aborts
					// with exit code 6.
					if( totalSize != 0 )
					{
						Console.Write( "Total data size is " + string.Format( "{0:n0}", totalSize ) + ". Confirm deletion (y/n)? " );
						var info = Console.ReadKey();
						var answer = info.KeyChar.ToString().ToUpper();
						Console.WriteLine("");
						if( answer[0] != 'Y' )
						{
							Console.WriteLine("Aborted by the user");
							Environment.Exit( 6 );
						}
						
						// The directories are listed again here, so the files deleted are those
						// present at confirmation time.
						dirinfo1 = new DirectoryInfo( workdir + graphicsDir );
						fileinfo1 = dirinfo1.GetFiles( "*" + extension );
						if( fileinfo1.Length != 0 )
						{
							Console.WriteLine("Deleting *" + extension +  " from " + workdir + graphicsDir);
							foreach( var f in fileinfo1 )
							{
								f.Delete();
							}
						}
						
						dirinfo1 = new DirectoryInfo( workdir + graphicsDir );
						fileinfo1 = dirinfo1.GetFiles( "*.bmp" );
						if( fileinfo1.Length != 0 )
						{
							Console.WriteLine("Deleting *.bmp from " + workdir + graphicsDir);
							foreach( var f in fileinfo1 )
							{
								f.Delete();
							}
						}
						
						dirinfo1 = new DirectoryInfo( workdir + audioDir );
						fileinfo1 = dirinfo1.GetFiles( "*.bin*" );
						if( fileinfo1.Length != 0 )
						{
							Console.WriteLine("Deleting *.bin* from " + workdir + audioDir);
							foreach( var f in fileinfo1 )
							{
								f.Delete();
							}
						}
						
						dirinfo1 = new DirectoryInfo( workdir );
						fileinfo1 = dirinfo1.GetFiles( "*" + extension );
						if( fileinfo1.Length != 0 )
						{
							foreach( var f in fileinfo1 )
							{
								f.Delete();
							}
							Console.WriteLine( "Deleting *" + extension + " from " + workdir );
						}
						dirinfo1 = new DirectoryInfo( workdir );
						fileinfo1 = dirinfo1.GetFiles( "*.pre" );
						if( fileinfo1.Length != 0 )
						{
							Console.WriteLine("Deleting *.pre from " + workdir);
							foreach( var f in fileinfo1 )
							{
								f.Delete();
							}
						}
						Console.WriteLine("Cleanup complete.");
					}
					break;

				case 2:
				{
					// At 60 Hz, screen 2 uses a fixed rate and screens 8 and 12 divide a fixed
					// rate by IPF; any other machine_freq uses one fixed rate whatever the screen
					// or IPF.
					var frame_rate = machine_freq == 60 ? 
						screen <= 2 ? 11.98454868086246 : 59.92274340431231 / IPF :
						10.031794742447174;
					
					Console.WriteLine("Output frame rate -> " + frame_rate.ToString());
					Console.Write("Checking for audio file... ");
					
					if( !Directory.Exists( workdir + audioDir ) )
					{
						Console.WriteLine( "ERROR: audio directory does not exist." );
						Environment.Exit( 5 );
					}
					else
					{
						dirinfo1 = new DirectoryInfo( workdir + audioDir );
						fileinfo1 = dirinfo1.GetFiles( "*.bin" );
						if( fileinfo1.Length == 0 )
						{
							Console.WriteLine( "ERROR: no audio file was found." );
							Environment.Exit( 5 );
						}
						
						// The first ".bin" listed is used. Its base name names the ".pre" file,
						// and create derives the ".bin8" name from the ".pre" name, so these names
						// must stay in step.
						Console.WriteLine( "found " + fileinfo1.Length + " file(s), using audio file \"" + fileinfo1[0].Name + "\"" );

						var audioFilenameNoExtension = Path.GetFileNameWithoutExtension(fileinfo1[0].Name);
						
						minVal = 0;
						maxVal = 0;
						using(var audioFi = new FileStream(
							workdir + audioDir + fileinfo1[0].Name,
							FileMode.Open))
						{
							fileSize = audioFi.Length;
							if( input_audio_bits == 16 )
								numberOfSamples = fileSize / 2;
							else numberOfSamples = fileSize;
							audioFi.Close();
						}
						
						if( numberOfSamples == 0 )
						{
							Console.WriteLine( "ERROR: empty audio file." );
							Environment.Exit( 5 );
						}
						
						Console.WriteLine( "Number of audio samples -> " + numberOfSamples );
						
						Console.Write( "Starting audio level checking...\r" );
						// The measuring pass must come first; when input_audio_scaling is 0 the
						// measured factor is only reported, then replaced by 1 for the writing
						// pass.
						Preprocess(false, fileSize, "Audio level checking", workdir + audioDir + fileinfo1[0].Name);
						
						Console.Write( "Would-be calculated audio factor -> " + audioFactor + "\r\n"
							+ "Starting converting input audio file...\r" );
						if( input_audio_scaling == 0 ) audioFactor = 1;
						Preprocess(true, fileSize, "Converting input file", workdir + audioDir + fileinfo1[0].Name);
						Console.WriteLine( "Finished checking audio levels, range is " + minVal + " to " + maxVal + ", audio factor is " + audioFactor );
						
						// Convert FPS to "Audio Packet Size" (APS)
						var audioPacketSize = ( 22050.0 / frame_rate );
						Console.WriteLine( "Audio packet size -> " + audioPacketSize );
						
						// Number of output frames the audio spans; audio shorter than one packet
						// stops with exit code 5.
						var audioPackets = numberOfSamples/audioPacketSize;
						if( (int)audioPackets == 0 )
						{
							Console.WriteLine( "ERROR: audio packet count is 0." );
							Environment.Exit( 5 );
						}
						
						Console.WriteLine( "Audio packet count -> " + audioPackets );
						
						Console.Write( "Looking for image files...\r" );
						// The first image file found defines the naming scheme: "frame00042" gives
						// the prefix "frame" and 5 digits.
						var files = Directory.EnumerateFiles(workdir + graphicsDir, "*" + extension);
						var imageFilename = "";
						foreach(var currentFile in files)
						{
							imageFilename = Path.GetFileNameWithoutExtension(currentFile);
							break; // using only first image file name
						}
						if( imageFilename == "" )
						{
							Console.WriteLine( "ERROR: no image files were found." );
							Environment.Exit( 5 );
						}
						counter = imageFilename.Length;
						var numberOfDigits = 0;
						while( numberOfDigits < counter && Char.IsDigit( imageFilename[counter-numberOfDigits-1] ) ) numberOfDigits++;
						var imageFilenamePrefix = imageFilename.Substring( 0, counter-numberOfDigits );
						Console.WriteLine( "Filename format is \"" + imageFilenamePrefix + "\" and " + numberOfDigits + " digits" );
						
						Console.Write( "Looking for image files...\r" );
						counter = 0;
						int indexImageFile;
						int imageFilesFound = 0;
						// Counts consecutive files upward from index 0 and stops at the first gap,
						// so images after a missing number are not counted; 5 digits cap the scan
						// at 99999.
						var highIndexLimit = (int)Math.Pow(10, numberOfDigits);
						for( indexImageFile = 0; indexImageFile < highIndexLimit; indexImageFile++ )
						{
							if( !File.Exists(workdir + graphicsDir + imageFilenamePrefix + indexImageFile.ToString("D" + numberOfDigits) + extension) ) break;
							imageFilesFound = indexImageFile + 1;
							// Progress is shown once every 1024 files.
							if( counter >= 1023 ) 
							{
								Console.Write( "Number of image files found: " + imageFilesFound + "\r" );
								counter = 0;
							}
							else counter++;
						}
						if( imageFilesFound == 0 )
						{
							Console.WriteLine( "ERROR: no image files found." );
							Environment.Exit( 5 );
						}

						Console.WriteLine( "Identified number of frames -> " + imageFilesFound );
						// Source images per output frame, usually fractional: 1000 images over 400
						// packets gives 2.5, so create uses images 0, 2, 5, 7 and so on.
						var framesPerAudioPacket = imageFilesFound / audioPackets;
						Console.WriteLine( "Frames per audio packet -> " + framesPerAudioPacket );
						var videoFrameCount = imageFilesFound / framesPerAudioPacket;
						Console.WriteLine( "Number of frames to video -> " + videoFrameCount );

						
						double audio_dur = numberOfSamples/22050.0;
						Console.WriteLine( "Audio duration -> " + audio_dur + " seconds" );
						double frames_dur = imageFilesFound/source_fps;
						Console.WriteLine( "Video duration -> " + frames_dur + " seconds" );
						double diffdur = Math.Abs(frames_dur-audio_dur);
						// Informational only: under 1 second is OK, under 3 is an ISSUE and larger
						// is an ERROR, but processing continues either way.
						string diffMessage = diffdur < 1 ? "OK" :
							(diffdur < 3 ? "ISSUE" : "ERROR" );
						Console.WriteLine( "Duration difference: " + diffdur + " -- " + diffMessage );
				
						// Converts the frame offset into audio bytes, truncated: 2 frames at a
						// frame rate of 10 gives 4410.
						audioOffsetBytes = (long)( audio_start_offset / frame_rate * 22050 );
						Console.WriteLine( "Audio offset in bytes -> " + audioOffsetBytes );
						
						// Rewritten on every run; create reads these keys back with the invariant
						// culture.
						var outFilename = workdir + audioFilenameNoExtension + ".pre";
						if( File.Exists(outFilename) ) File.Delete(outFilename);
						var outf = File.CreateText(outFilename);
						outf.WriteLine( "frame_rate=" + frame_rate );
						outf.WriteLine( "frames_per_audio_packet=" + framesPerAudioPacket );
						outf.WriteLine( "frame_count=" + imageFilesFound );
						outf.WriteLine( "audio_packet_size=" + audioPacketSize );
						outf.WriteLine( "filename_pre=" + imageFilenamePrefix );
						outf.WriteLine( "filename_digits=" + numberOfDigits );
						outf.WriteLine( "audio_offset_bytes=" + audioOffsetBytes );
						outf.Close();
						Console.WriteLine( "Preprocessing file \"" + outFilename + "\" was (re-) created." );
						
						Console.WriteLine( "Preprocessing complete." );
					}
					break;
				}

				case 3:
				{
					// Only the first ".pre" file listed is used. Its base name names both the
					// output video and the ".bin8" audio it reads, and if none exists the check
					// below exits with code 5.
					var preprocessFiles = Directory.EnumerateFiles(workdir, "*.pre");
					var preprocessFilename = "";
					foreach(var currentFile in preprocessFiles)
					{
						preprocessFilename = currentFile;
						break; // using only first preprocess file
					}
					if( Path.GetFileNameWithoutExtension(preprocessFilename) == "" )
					{
						Console.WriteLine( "ERROR: no preprocess file was found." );
						Environment.Exit( 5 );
					}

					Console.WriteLine("Reading preprocess file \"" + Path.GetFileName(preprocessFilename) + "\"");
						
					fsConfig = new FileStream( preprocessFilename, FileMode.Open, FileAccess.Read, FileShare.Read );
					if( fsConfig == null )
					{
						Console.WriteLine( "Error operning preprocess file" );
						Environment.Exit( 3 );
					}
					srConfig = new StreamReader(fsConfig);

					int numberOfDigits = 0;
					double frame_rate = 0;
					audioOffsetBytes = 0;
					frameCount = 0;
					frameStep = 0;
					numberOfDigits = 0;
					double audioPacketSize = 0;
					var imageFilenamePrefix = "";

					// Keys match without case; lines starting with '#' are skipped, any other
					// unknown key or non-positive value exits with code 4. Screen and geometry
					// still come from the config file, so it must match the one used for
					// preprocess.
					while( srConfig.EndOfStream == false )
					{
						var fldSplit = srConfig.ReadLine().Split('=');
						if( fldSplit.Length >= 2 )
						{
							invalidValue = false;
							if( string.Equals( fldSplit[0], "frame_rate", StringComparison.OrdinalIgnoreCase ) )
							{
								Double.TryParse(
									fldSplit[1],
									NumberStyles.Float,
									CultureInfo.InvariantCulture,
									out frame_rate);
								if( frame_rate <= 0 ) invalidValue = true;
							}
							else if( string.Equals( fldSplit[0], "audio_offset_bytes", StringComparison.OrdinalIgnoreCase ) )
							{
								Int64.TryParse(
									fldSplit[1],
									NumberStyles.Float,
									CultureInfo.InvariantCulture,
									out audioOffsetBytes);
								if( audioOffsetBytes < 0 ) invalidValue = true;
							}
							else if( string.Equals( fldSplit[0], "frame_count", StringComparison.OrdinalIgnoreCase ) )
							{
								Double.TryParse(
									fldSplit[1],
									NumberStyles.Float,
									CultureInfo.InvariantCulture,
									out frameCount);
								if( frameCount <= 0 ) invalidValue = true;
							}
							else if( string.Equals( fldSplit[0], "frames_per_audio_packet", StringComparison.OrdinalIgnoreCase ) )
							{
								Double.TryParse(
									fldSplit[1],
									NumberStyles.Float,
									CultureInfo.InvariantCulture,
									out frameStep);
								if( frameStep <= 0 ) invalidValue = true;
							}
							else if( string.Equals( fldSplit[0], "filename_pre", StringComparison.OrdinalIgnoreCase ) )
							{
								imageFilenamePrefix = fldSplit[1];
								if( imageFilenamePrefix.Length == 0 ) invalidValue = true;
							}
							else if( string.Equals( fldSplit[0], "filename_digits", StringComparison.OrdinalIgnoreCase ) )
							{
								Int32.TryParse(
									fldSplit[1],
									NumberStyles.Float,
									CultureInfo.InvariantCulture,
									out numberOfDigits);
								if( numberOfDigits <= 0 ) invalidValue = true;
							}
							else if( string.Equals( fldSplit[0], "audio_packet_size", StringComparison.OrdinalIgnoreCase ) )
							{
								Double.TryParse(
									fldSplit[1],
									NumberStyles.Float,
									CultureInfo.InvariantCulture,
									out audioPacketSize);
								if( audioPacketSize <= 0 ) invalidValue = true;
							}
							else if( fldSplit[0][0] != '#' ) invalidValue = true;
							
							if( invalidValue == true )
							{
								Console.Write( "Invalid input \"" + fldSplit[1] + "\" for field \"" + fldSplit[0] + "\"" );
								Environment.Exit( 4 );
							}
						}
					}
					srConfig.Close();
					fsConfig.Close();
					
					Console.WriteLine( "Preprocess file was read successfully." );
					if( frameCount <= 0 )
					{
						Console.Write( "Invalid frame count value \"" + frameCount + "\"" );
						Environment.Exit( 4 );
					}

					var videoFilename = workdir + Path.GetFileNameWithoutExtension(preprocessFilename) + extension;
					if( File.Exists(videoFilename) ) File.Delete(videoFilename);
					var videoFileStream = new FileStream(videoFilename, FileMode.Create);
					// Header: a type byte, then the screen number with bit 7 set for 50 Hz, then
					// two geometry bytes. For screen 8 at 60 Hz with 200x150 this gives FC 08 C8
					// 96; a width of 256 does not fit in a byte and is written as 0.
					if( ( screen == 2 ) && ( screen2_ver == 1 ) ) videoFileStream.WriteByte( 0xFB );
					else videoFileStream.WriteByte( 0xFC );
					if( machine_freq == 50 ) videoFileStream.WriteByte( (byte)( screen | 0x80 ) );
					else videoFileStream.WriteByte( (byte)screen );
					if( screen == 2 )
					{
						videoFileStream.WriteByte( 0x20 );
						videoFileStream.WriteByte( 0x18 );
					}
					else 
					{
						if( x_size < 256 ) videoFileStream.WriteByte( (byte)x_size );
						else videoFileStream.WriteByte( 0 );
						videoFileStream.WriteByte( (byte)y_size );
					}
					
					audioFile = new FileStream(workdir + audioDir + Path.GetFileNameWithoutExtension(preprocessFilename) + ".bin8",
						FileMode.Open);
					fileSize = audioFile.Length;
					audioPtr = 0;

					audioBuffer = new byte[32768];
					dataBuffer = new byte[65536];
					
					// Preloads the first 32 KB chunk, or the whole file when it is shorter. The
					// first 16384 audio bytes are then written straight after the header.
					ReadBuffer( audioFile, audioBuffer, 0x8000 );
					// Bytes still unread after the preload, used to size each refill.
					audioSizeCounter = (fileSize-32768);
					audioChunkPtr = 0;
					
					// The first 16384 audio bytes (silence first while inside the offset) follow
					// the header, which leaves audioPtr at 16384.
					for( counter = 0; counter < 16384; counter++ ) dataBuffer[counter] = GetAudioByte();
					videoFileStream.Write( dataBuffer, 0, 16384 );
					
					// Each image read is capped at 49159 bytes, and the copies below start at
					// offset 7, so the first 7 bytes of each image file are not used.
					frameBuffer = new byte[491534];

					var imageOutputPageFlag = 0;
					var progressCounter = 0;
					// Running fractional audio position. Each frame gets the difference of the
					// floors, so fractions carry over: with 2205.5 per packet from 16384, frames
					// get 2205, then 2206.
					var accumulatingBytes = (double)audioPtr;

					for( var currentFrameCount = (double)0; currentFrameCount < frameCount; currentFrameCount += frameStep )
					{
						
						// Floor of the fractional position selects the source image; the loop runs
						// while the position is below frameCount.
						var currentFrame = Convert.ToInt32(Math.Floor(currentFrameCount));
						if( progressCounter >= 63 )
						{
							Console.Write( "Processing frame " + currentFrame + "...\r" );
							progressCounter = 0;
						}
						else progressCounter++;
						
						var imageFrameFilename = workdir + graphicsDir + imageFilenamePrefix + currentFrame.ToString("D" + numberOfDigits) + extension;
						var imageFrameStream = new FileStream(imageFrameFilename, FileMode.Open);
						ReadBuffer( imageFrameStream, frameBuffer, imageFrameStream.Length > 49159 ? 49159 : Convert.ToInt32(imageFrameStream.Length) );
						imageFrameStream.Close();

						var nextAccumulatingBytes = accumulatingBytes + audioPacketSize;
						var dataSize = Convert.ToInt32( Math.Floor( nextAccumulatingBytes ) ) - Convert.ToInt32( Math.Floor( accumulatingBytes ) );
						
						if( screen == 2 )
						{
							if( screen2_ver == 0 )
							{
								// Version 0 record: two 6144-byte blocks and 32 bytes, 12320 bytes
								// in all, with no leading marker.
								Array.Copy( frameBuffer, 7, dataBuffer, 0, 6144 );
								Array.Copy( frameBuffer, 8199, dataBuffer, 6144, 6144 );
								Array.Copy( frameBuffer, 7047, dataBuffer, 12288, 32 );
								counter = 12320;
							}
							else
							{
								// Version 1 record: a 0xFB marker, then 24 pairs of 256-byte rows
								// taken alternately from the two blocks (1 + 24*512 = 12289
								// bytes), then the table from offset 7047; counter advances by
								// 0x20 after it, giving 12321.
								dataBuffer[0] = 0xFB;
								counter = 1;
								for( int localCounter = 0; localCounter < 0x18; localCounter++ )
								{
									Array.Copy( frameBuffer,  7 + localCounter * 0x100, dataBuffer, counter, 0x100 );
									Array.Copy( frameBuffer, ( 0x2000 | 7 ) + localCounter * 0x100, dataBuffer, counter + 0x100, 0x100 );
									counter += 0x0200;
								}
								Array.Copy( frameBuffer, 7047, dataBuffer, counter, 0x100 );
								counter += 0x20;
							}
						}

						else
						{
							dataBuffer[0] = 0xFC;
							counter = 1;
							for( int localCounter = 0; localCounter < y_size; localCounter++ )
							{
								var address = ( ( y_pos + localCounter ) << 8 ) + x_pos;
								dataBuffer[counter] = Convert.ToByte( ( imageOutputPageFlag << 2 ) + ( address >> 14 ) );
								dataBuffer[counter+1] = 0x8E; // VDP(14) <- PageFlag*4 + high address bits
								dataBuffer[counter+2] = Convert.ToByte( address & 0xff );
								dataBuffer[counter+3] = Convert.ToByte( ( ( address >> 8 ) & 0xff & 0x3f ) + 0x40 );
								counter += 4;
								// Four audio bytes follow each line's command, spreading audio
								// evenly through the frame.
								for( int innerCounter = 0; innerCounter < 4; innerCounter++ )
								{
									dataBuffer[counter] = GetAudioByte();
									counter++;
								}
								// These bytes count against the frame's audio share: 150 lines use
								// 600 of 2205, which leaves 1605 for the trailer.
								dataSize -= 4;
								// Source rows are 256 bytes apart in the image file, so only
								// x_size bytes from the start of each row are taken.
								Array.Copy( frameBuffer, localCounter * 256 + 7, dataBuffer, counter, x_size );
								counter += x_size;
							}

							dataBuffer[counter] = Convert.ToByte( ( imageOutputPageFlag << 5 ) + 31 );
							dataBuffer[counter+1] = 0x82; // VDP(2) <- PageFlag*32+31
							counter += 2;

							// Toggling after each frame makes successive frames alternate between
							// two pages, in both the line addresses and the register 2 value.
							imageOutputPageFlag ^= 1;
						}
						
						// Trailer: the remaining audio count as a little-endian 16-bit value (1605
						// gives 0x45, 0x06), followed by that many audio bytes.
						dataBuffer[counter] = Convert.ToByte( dataSize & 0xff );
						dataBuffer[counter+1] = Convert.ToByte( ( dataSize >> 8 ) & 0xff );
						counter += 2;
						for( int innerCounter = 0; innerCounter < dataSize; innerCounter++ )
						{
							dataBuffer[counter] = GetAudioByte();
							counter++;
						}
						videoFileStream.Write( dataBuffer, 0, counter );
						
						accumulatingBytes = nextAccumulatingBytes;
					}
					
					// A single zero byte follows the last frame record.
					videoFileStream.WriteByte( 0 );
					videoFileStream.Close();
					audioFile.Close();
					Console.WriteLine("Video file \"" + videoFilename + "\" creation has finished.");

					break;
				}
			}
		}
    }
}
