using System;
using System.Collections;
using System.Reflection;
using System.Resources;
using System.IO;
using System.Drawing;

namespace ResMagik
{
	class ResMagik
	{
		/// <summary>
		/// These characters define the syntax of both the command line and the list file: the
		/// option prefix, the ID/value separator in string lines, the remark marker, and the
		/// separator between line options and the rest of the line.
		/// </summary>
		private const string OPTCHAR = "-";
		private const string STRCHAR = "=";
		private const string REMCHAR = ";";
		private const string ODCHAR = " ";
		/// <summary>
		/// Any occurrence of this character in a path argument becomes a space, so a path with
		/// spaces can be passed as a single argument.
		/// </summary>
		private const string SPC     = "?";

		private static bool VerboseMode = false,
		                    AddExtension = false,
		                    NoErrors = false,
		                    NoWarnings = false;

		/// <summary>
		/// All console text, including format strings, version and license text, comes from the
		/// "ResMagik" resources embedded in the running assembly.
		/// </summary>
		private static ResourceManager rm = new ResourceManager (
		                         "ResMagik",
		                         Assembly.GetExecutingAssembly ());

		public static void Main (string[] args)
		{
			Console.WriteLine (
				"\n{0} {1}",
				rm.GetString ("program_name"),
				rm.GetString ("version"));
			Console.WriteLine (rm.GetString ("copyright"));
			Console.WriteLine (rm.GetString ("website"));
			Console.WriteLine (rm.GetString ("disclaimer_header"));
			Console.WriteLine (rm.GetString ("license_header"));

			if (args.Length == 0) {
				Help ();
				return;
			}

			// Only the first argument is parsed as options. Replace removes every '-', so "--vc"
			// is treated the same as "-vc".
			if (args [0].StartsWith (OPTCHAR)) {
				// Remove option char
				args [0] = args [0].Replace (OPTCHAR, null);
				if (args [0].Length > 0) {
					// Check sub options
					int t = 0;
					// foreach evaluated args[0] once, so this loop walks the original string while
					// modifier letters are stripped from args[0]. For example, "-vc" sets
					// VerboseMode and leaves "c" for the second loop.
					foreach (char op in args [0]) {
						switch (op) {
						case 'e':
							NoErrors = true;

							// Remove sub option
							args [0] = args [0].Replace ("e", null);
							break;

						case 'x':
							AddExtension = true;

							// Remove sub option
							args [0] = args [0].Replace ("x", null);
							break;

						case 'v':
							VerboseMode = true;

							// Remove sub option
							args [0] = args [0].Replace ("v", null);
							break;

						case 'w':
							NoWarnings = true;

							// Remove sub option
							args [0] = args [0].Replace ("w", null);
							break;
						}
					}

					// Check main options
					foreach (char opt in args [0]) {
						switch (opt) {
							//
							//    Compile files into resources
							//
						case 'c':
							t++;
							// Both paths are required: args[1] is the list or resources file, and
							// args[2] is the output file or directory. Extra arguments are
							// ignored.
							if (args.Length >= 3) {
								// Replace SPC with space char on both files
								args [1] = args [1].Replace (SPC, ODCHAR);
								args [2] = args [2].Replace (SPC, ODCHAR);
								Compile (ref args [1], ref args [2]);
								return;
							}
							Help ();
							return;

							//
							//    De-Compile Resources
							//
						case 'd':
							t++;
							if (args.Length >= 3) {
								// Replace SPC with space char on both files
								args [1] = args [1].Replace (SPC, ODCHAR);
								args [2] = args [2].Replace (SPC, ODCHAR);
								DeCompile (ref args [1], ref args [2]);
								return;
							}
							Help ();
							return;

							//
							//    Show help
							//
						case 'h':
							t++;
							Help ();
							return;

							//
							//    Show disclaimer
							//
						case 'i':
							t++;
							Disclaimer ();
							return;

							//
							//    Show license
							//
						case 'l':
							t++;
							License ();
							return;

							//
							//    default
							//
						default:
							Help ();
							return;
						}
					}

					// This line is reached only when modifier letters alone were given, such as
					// "-v", so no main option letter remains.
					if (t == 0)
						Help ();
					return;
				} else {
					Help ();
					return;
				}
			} else {
				Help ();
				return;
			}
		}

		//
		//    Help
		//

		private static void Help ()
		{
			// Each resource string is a composite format string; the arguments fill its
			// placeholders with newlines, tabs and the option character.
			Console.WriteLine (
				rm.GetString ("usage"),
				"\n",
				OPTCHAR);

			Console.WriteLine (
				rm.GetString ("options"),
				"\n",
				"\n");

			Console.WriteLine (
				rm.GetString ("option_c"),
				OPTCHAR,
				"\t");

			Console.WriteLine (
				rm.GetString ("option_c_example"),
				"\n",
				"\t",
				OPTCHAR,
				"\n");

			Console.WriteLine (
				rm.GetString ("option_d"),
				OPTCHAR,
				"\t");

			Console.WriteLine (
				rm.GetString ("option_d_example"),
				"\n",
				"\t",
				OPTCHAR,
				"\n");

			Console.WriteLine (
				rm.GetString ("option_e"),
				OPTCHAR,
				"\t");

			Console.WriteLine (
				rm.GetString ("option_h"),
				OPTCHAR,
				"\t");

			Console.WriteLine (
				rm.GetString ("option_i"),
				OPTCHAR,
				"\t");

			Console.WriteLine (
				rm.GetString ("option_l"),
				OPTCHAR,
				"\t");

			Console.WriteLine (
				rm.GetString ("option_v"),
				OPTCHAR,
				"\t");

			Console.WriteLine (
				rm.GetString ("option_w"),
				OPTCHAR,
				"\t");

			Console.WriteLine (
				rm.GetString ("option_x"),
				OPTCHAR,
				"\t");

			Console.WriteLine (
				rm.GetString ("list_options"),
				"\n",
				"\n");

			Console.WriteLine (
				rm.GetString ("list_option_n"),
				OPTCHAR,
				"\t");

			Console.WriteLine (
				rm.GetString ("list_option_p"),
				OPTCHAR,
				"\t");

			Console.WriteLine (
				rm.GetString ("list_option_r"),
				OPTCHAR,
				"\t");

			Console.WriteLine (
				rm.GetString ("list_option_s"),
				OPTCHAR,
				"\t");

			return;
		}

		//
		// Disclaimer
		//
		private static void Disclaimer ()
		{
			Console.WriteLine (
				rm.GetString ("disclaimer"),
				"\n",
				"\n",
				"\n");
			return;
		}

		//
		//    License
		//

		private static void License ()
		{
			byte ctrllines = 0;

			StreamReader sr;
			try {
				// If the embedded object is missing or is not a byte array, the cast or the
				// MemoryStream constructor throws, and the catch reports that no license is
				// available.
				Stream ms = new MemoryStream ((byte[])rm.GetObject ("gpl.txt"));
				sr = new StreamReader (ms);
			} catch {
				Console.WriteLine (
					rm.GetString ("no_license_error"),
					"\n");

				return;
			}

			Console.WriteLine ("");
			while (sr.Peek () > -1) {
				ctrllines++;
				Console.WriteLine (sr.ReadLine ());

				// After every 15 lines, output pauses until a key is pressed. ReadKey(true) keeps
				// the key from being echoed.
				if (ctrllines == 15) {
					ctrllines = 0;
					Console.ReadKey (true);
				}
			}

			sr.Close ();
		}


		//
		// Compile
		//

		private static void Compile (ref string InFile, ref string OutFile)
		{
			if (!File.Exists (InFile)) {
				Console.WriteLine (
					rm.GetString ("no_list_error"),
					"\n",
					InFile);

				return;
			}

			// The extension is appended only when it is missing. The caller's string changes too,
			// because OutFile is passed by ref.
			if (AddExtension && !OutFile.EndsWith (".resources")) {
				OutFile = OutFile + ".resources";
			}

			ResourceWriter rw;
			try {
				// ResourceWriter collects resources and writes them only on Close. The output file
				// is still produced when every list line fails.
				rw = new ResourceWriter (OutFile);
			} catch {
				Console.WriteLine (
					rm.GetString ("file_error"),
					"\n",
					OutFile);

				return;
			}

			StreamReader str = new StreamReader (InFile);
			string resname, respath;
			long resctr = 0;
			long linectr = 0, errctr = 0;

			if (VerboseMode) {
				Console.WriteLine ("\n" + Path.GetFileName (OutFile) + "\n{");
			}

			// Each list line is processed independently. An error is counted and reported, and the
			// loop moves on to the next line.
			while (str.Peek () > -1) {
				resname = str.ReadLine ();
				linectr++;

				// allow (n) lets a line starting with ';' be processed instead of skipped. literal
				// (p) treats a line containing '=' as a path. relative (r) tries the path as
				// written before the list file's directory. SearchOption (s) recurses into
				// subdirectories. pattern turns false on any option error, which drops the line.
				bool relative = false,
				     pattern = true,
				     literal = false,
				     allow = false;

				SearchOption sdir = SearchOption.TopDirectoryOnly;

				//  Does the line contain options?
				if (resname.Length > 0 && !resname.TrimStart ().StartsWith (REMCHAR) && resname.TrimStart ().StartsWith (OPTCHAR)) {
					// Line options exist
					resname = resname.TrimStart ();
					if (resname.Contains (ODCHAR)) {
						string opts = resname.Substring (1, resname.IndexOf (ODCHAR) - 1);
						resname = resname.Substring (resname.IndexOf (ODCHAR) + 1);

						if (opts.Length > 0) {
							if (resname.Length > 0) {
								foreach (char op in opts) {
									switch (op) {
									case 'n':
										allow = true;
										break;

									case 'p':
										literal = true;
										break;

									case 'r':
										relative = true;
										break;

									case 's':
										sdir = SearchOption.AllDirectories;
										break;

									// An unknown letter does not stop the loop, so a line such as
									// "-xy a.txt" reports two errors.
									default:
										pattern = false;
										ResourceError (string.Format (rm.GetString ("lo_1_error"), linectr), ref errctr);
										break;
									}
								}
							} else {
								pattern = false;
								ResourceError (string.Format (rm.GetString ("lo_2_error"), linectr), ref errctr);
							}
						} else {
							pattern = false;
							ResourceError (string.Format (rm.GetString ("lo_3_error"), linectr), ref errctr);
						}
					} else {
						pattern = false;
						ResourceError (string.Format (rm.GetString ("lo_4_error"), linectr), ref errctr);
					}
				}

				//  Handle option characters
				if (resname.Length > 0) {
					// Check if line is a remark or not
					if (!resname.TrimStart ().StartsWith (REMCHAR) || (resname.TrimStart ().StartsWith (REMCHAR) && allow != false)) {
						// A line with no option prefix is a string resource if it contains '=' and
						// a path otherwise.
						if (pattern) {
							// If line does not contain a string char or literal is enabled, treat it as a file path
							if (!resname.Contains (STRCHAR) || literal) {
								//  File pattern matching
								FileInfo startup = new FileInfo (InFile);
								// By default the path is resolved against the list file's
								// directory first, with the text as written as the fallback. With
								// r, the order is reversed. A wildcard path needs only its
								// directory to exist. A plain path may be either a file or a
								// directory.
								if (!relative) {
									respath = startup.Directory + Path.DirectorySeparatorChar.ToString () + resname;
									if (Path.GetFileName (respath).Contains ("*")) {
										if (!Directory.Exists (Path.GetDirectoryName (respath)))
											respath = resname;
									} else {
										if (!File.Exists (respath)) {
											if (!Directory.Exists (respath))
												respath = resname;
										}
									}
								} else {
									respath = resname;
									if (Path.GetFileName (respath).Contains ("*")) {
										if (!Directory.Exists (Path.GetDirectoryName (respath)))
											respath = startup.Directory + Path.DirectorySeparatorChar.ToString () + resname;
									} else {
										if (!File.Exists (respath)) {
											if (!Directory.Exists (respath))
												respath = startup.Directory + Path.DirectorySeparatorChar.ToString () + resname;
										}
									}
								}

								// Only the file-name part may contain '*'. The directory part is
								// matched literally by Directory.GetFiles.
								if (Path.GetFileName (respath).Contains ("*")) {
									//  File globbing pattern
									if (Directory.Exists (Path.GetDirectoryName (respath))) {
										string[] match = Directory.GetFiles (Path.GetDirectoryName (respath), Path.GetFileName (respath), sdir);
										foreach (string rfile in match) {
											AddFile (rfile, ref rw, ref resctr, ref linectr, ref errctr);
										}
									} else {
										ResourceError (string.Format (rm.GetString ("dir_error"), linectr, Path.GetDirectoryName (respath)), ref errctr);
									}
								} else {
									if (!File.Exists (respath)) {
										if (!Directory.Exists (respath)) {
											ResourceError (string.Format (rm.GetString ("path_error"), linectr, respath), ref errctr);
										} else {
											// Else a resource path
											string[] files = Directory.GetFiles (respath, "*", sdir);
											foreach (string rfile in files) {
												AddFile (rfile, ref rw, ref resctr, ref linectr, ref errctr);
											}
										}
									} else {
										// Else a resource file
										AddFile (respath, ref rw, ref resctr, ref linectr, ref errctr);
									}
								}
							} else {
								//  String resources
								if (resname.Substring (0, resname.IndexOf (STRCHAR)).Length == 0) {
									// The text is split at the first '=', so "title=a=b" stores
									// "a=b" under ID "title". A line such as "=x" has an empty ID
									// and is rejected here.
									ResourceError (string.Format (rm.GetString ("str_id_error"), linectr), ref errctr);
								} else {
									object ResourceString = resname.Substring (resname.IndexOf (STRCHAR) + 1);
									string ResourceID = resname.Substring (0, resname.IndexOf (STRCHAR));
									try {
										rw.AddResource (ResourceID, ResourceString);
										resctr++;

										if (VerboseMode) {
											Console.WriteLine ("\t{0}) {1}, {2}", resctr, ResourceID, ResourceString.GetType ().ToString ());
										}
									} catch (ArgumentException) {
										ResourceError (string.Format (rm.GetString ("res_exists_error"), linectr, ResourceID), ref errctr);
									}
								}
							}
						}
					}
				}
				// End while
			}

			if (VerboseMode) {
				Console.WriteLine ("}");
			}

			str.Close ();
			rw.Close ();

			Console.WriteLine (
				rm.GetString ("resources_added"),
				"\n",
				resctr,
				"\t",
				errctr);

			Console.WriteLine (
				rm.GetString ("compile_success"),
				Path.GetFileName (OutFile));
		}

		//
		// Add a file to the resource set
		//

		private static void AddFile(string ResFile, ref ResourceWriter RWriter, ref long ResCount, ref long Line, ref long Errors)
		{
			object ResourceElement = null;
			FileInfo resource = new FileInfo (ResFile);

			// The resource name is the bare file name, so two same-named files from different
			// directories clash in the catch below. Extension matching is case-sensitive, so
			// ".PNG" falls to the raw-bytes branch.
			switch(resource.Extension.TrimStart ('.')) {
			case "ico":
				ResourceElement = new Icon (ResFile);
				break;

			case "bmp":
			case "gif":
			case "jpg":
			case "jpeg":
			case "png":
				ResourceElement = Image.FromFile (ResFile);
				break;

			default:
				try {
					Stream resstr = new FileStream(ResFile, FileMode.Open, FileAccess.Read);
					byte[] bytes = new byte[resstr.Length];
					resstr.Read (bytes, 0, (int) resstr.Length);
					resstr.Close();
					ResourceElement = bytes;
				} catch {
					// When the read fails, ResourceElement stays null, so nothing is added and
					// only the error is counted.
					ResourceError (string.Format (rm.GetString ("file_error"), Line, resource.Name), ref Errors);
				}
				break;
			}

			try {
				if (ResourceElement != null) {
					RWriter.AddResource (resource.Name, ResourceElement);
					ResCount++;

					if (VerboseMode)
						Console.WriteLine ("\t{0}) {1}, {2}", ResCount, resource.Name, ResourceElement.GetType ().ToString ());
				}
			} catch (ArgumentException) {
				ResourceError (string.Format (rm.GetString ("res_exists_error"), Line, resource.Name), ref Errors);
			}
		}

		//
		// Error handling
		//
		private static void ResourceError (string ErrMsg, ref long Errors)
		{
			if (!NoErrors) {
				if (VerboseMode)
					Console.WriteLine ("\t" + ErrMsg);
				else
					Console.WriteLine (ErrMsg);
			}
			Errors++;
		}

		//
		// De-Compile
		//

		private static void DeCompile (ref string ResFile, ref string OutDir)
		{
			if (!File.Exists (ResFile)) {
				Console.WriteLine (
					rm.GetString ("res_not_exists_error"),
					"\n",
					ResFile);

				return;
			}

			FileInfo Source = new FileInfo (ResFile);
			// The extension is only a warning. A file with any name is still opened, and
			// ResourceReader decides whether it is valid.
			if (Source.Extension != ".resources" && !NoWarnings) {
				// Notify of input file extension
				Console.WriteLine (
					rm.GetString ("invalid_extension_warning"),
					"\n");
			}

			if (!Directory.Exists (OutDir)) {
				if (!NoWarnings) {
					// Notify of non-existant output dir
					Console.WriteLine (
						rm.GetString ("dir_not_exists_warning"),
						"\n",
						OutDir);
				}
				try {
					Directory.CreateDirectory (OutDir);
				} catch {
					Console.WriteLine (
						rm.GetString ("dir_create_error"),
						"\n",
						OutDir);

					return;
				}
			}

			ResourceReader rr;
			try {
				rr = new ResourceReader (ResFile);
			} catch {
				Console.WriteLine (
					rm.GetString ("file_error"),
					"\n",
					ResFile);

				return;
			}

			IDictionaryEnumerator en = rr.GetEnumerator ();
			Type type;

			StreamWriter sw = null;
			uint StrCnt = 0;
			string StrTableFile = rm.GetString ("stringtable_file")
				+ rm.GetString ("stringtable_file_extension");

			// The table never overwrites an existing file. If the base name is taken, "(1)", "(2)"
			// and so on are inserted before the extension until a free name is found.
			while (File.Exists (OutDir + Path.DirectorySeparatorChar + StrTableFile)) {
				StrCnt++;
				StrTableFile = rm.GetString ("stringtable_file") + "("
				               + StrCnt + ")"
				               + rm.GetString ("stringtable_file_extension");
			}

			long errctr = 0, resctr = 0;

			if (VerboseMode)
				Console.WriteLine ("\n" + Path.GetFileName (ResFile) + "\n{");
			while (en.MoveNext ()) {
				type = en.Value.GetType ();
				// Only strings, byte arrays, icons and bitmaps are written out. Resources of any
				// other type are skipped and counted neither as extracted nor as errors.
				switch (type.FullName) {
				case "System.String":
					// The table file is created only when the first string appears. If creation
					// fails, sw stays null and every later string tries again and counts another
					// error.
					if (sw == null) {
						try {
							sw = new StreamWriter (OutDir + Path.DirectorySeparatorChar + StrTableFile);
						} catch {
							// There is no list line here, so the line placeholder gets an empty
							// string.
							ResourceError (string.Format (rm.GetString ("file_error"), "", OutDir + Path.DirectorySeparatorChar + StrTableFile), ref errctr);
							break;
						}
					}
					// Each entry is written as Key=Value, the same form that Compile reads. The
					// table can therefore be used as a list file again.
					sw.WriteLine (en.Key + STRCHAR + en.Value);
					resctr++;

					if (VerboseMode)
						Console.WriteLine ("\t{0}) {1}, {2}", resctr, en.Key, type);
					break;

				case "System.Byte[]":
					Stream rs2 = null;
					try {
						// ExtractPath throws for a key that leads outside OutDir. The catch below
						// reports that as a file error.
						rs2 = new FileStream(ExtractPath (OutDir, en.Key), FileMode.Create);
						rs2.Write((Byte[])en.Value, 0, ((Byte[])en.Value).Length);
						resctr++;

						if (VerboseMode)
							Console.WriteLine("\t{0}) {1}, {2}", resctr, en.Key, type);
					} catch {
						ResourceError(string.Format(rm.GetString("file_error"), "", OutDir + Path.DirectorySeparatorChar + en.Key), ref errctr);
					}

					if (rs2 != null)
						rs2.Close();
					break;

				case "System.Drawing.Icon":
					Stream rs = null;
					try {
						rs = new FileStream (ExtractPath (OutDir, en.Key), FileMode.Create);
						((Icon)en.Value).Save (rs);
						resctr++;

						if (VerboseMode)
							Console.WriteLine ("\t{0}) {1}, {2}", resctr, en.Key, type);
					} catch {
						ResourceError (string.Format (rm.GetString ("file_error"), "", OutDir + Path.DirectorySeparatorChar + en.Key), ref errctr);
					}

					if (rs != null)
						rs.Close ();
					break;

				case "System.Drawing.Bitmap":
					try {
						((Bitmap)en.Value).Save (ExtractPath (OutDir, en.Key));
						resctr++;

						if (VerboseMode)
							Console.WriteLine ("\t{0}) {1}, {2}", resctr, en.Key, type);
					} catch {
						ResourceError (string.Format (rm.GetString ("file_error"), "", OutDir + Path.DirectorySeparatorChar + en.Key), ref errctr);
					}
					break;
				}
			}

			if (sw != null)
				sw.Close ();

			if (VerboseMode)
				Console.WriteLine ("}");
			rr.Close ();

			Console.WriteLine (
				rm.GetString ("resources_extracted"),
				"\n",
				resctr,
				"\t",
				errctr);

			Console.WriteLine (
				rm.GetString ("decompile_success"),
				Path.GetFileName (ResFile));
		}

		//
		// Resolve the output path of a resource inside the output directory
		//

		private static string ExtractPath (string OutDir, object Key)
		{
			// Both paths are made absolute and compared. The root gets a trailing separator so
			// that "out2/x" is not accepted as inside "out". For example, with OutDir "out" a key
			// of "../x.bin" resolves outside the root and is rejected, while "a.bin" returns the
			// full path of out/a.bin.
			string root = Path.GetFullPath (OutDir);
			if (!root.EndsWith (Path.DirectorySeparatorChar.ToString ()))
				root += Path.DirectorySeparatorChar;

			string full = Path.GetFullPath (OutDir + Path.DirectorySeparatorChar + Key);
			// The comparison ignores case. A key that differs only in the case of the OutDir part
			// still counts as inside.
			if (!full.StartsWith (root, StringComparison.OrdinalIgnoreCase))
				throw new UnauthorizedAccessException (full);

			return full;
		}
	}
}
