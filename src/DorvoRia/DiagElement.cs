/*
 * Fills an entry's public writable properties by reflection from a JSON object. ParseJson walks
 * each property named in the object, GetJsonTextArr swaps '@' references for the text of the files
 * they name, and CreateFromJson builds nested DiagElement values by calling ParseJson on them in
 * turn. An error in a nested entry rises as InvalidDataEntryException with the property path
 * extended at each level, while other failures are logged through DBG.LogEx. MemberCopy and
 * ThrowOnNull match properties by name between another object and this one. The remaining helpers
 * turn decimal or '$'-prefixed hex text into integers, fixed-width byte arrays and frames.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace DorvoRia
{
	public class InvalidDataEntryException : Exception
	{
		public InvalidDataEntryException(string msg, Exception inner) : base(msg, inner) { }
		/// <summary>
		/// Only this message-only constructor echoes the message to the debug output.
		/// </summary>
		public InvalidDataEntryException(string msg) : base(msg)
		{
			Debug.Print(msg);
		}
	}

	public abstract class DiagElement : IDisposable
	{
		protected string JSONFile;
		public string JSON; // this is the JSON source as loaded before actually parsing it

		public virtual void Dispose()
		{
		}

		/// <summary>
		/// Each property is looked up on this type and then read from src, so src is expected to be
		/// of this type or a subtype; any failure stops the loop and is only logged, leaving the
		/// properties already copied in place.
		/// </summary>
		public void MemberCopy(Object src)
		{
			try
			{
				foreach (MemberInfo m in src.GetType().GetMembers())
				{
					if (m.MemberType != MemberTypes.Property)
						continue;
					PropertyInfo prop = GetType().GetProperty(m.Name);
					if (prop == null)
						continue;
					Object obj = prop.GetValue(src, null);
					prop.SetValue(this, obj, null);
				}
			}
			catch (Exception ex)
			{
				DBG.LogEx(this, ex);
			}
		}

		/// <summary>
		/// Throws E1 naming the first property that reads as null; thread aborts and data errors
		/// are rethrown, and any other exception is only logged.
		/// </summary>
		public void ThrowOnNull(Object src)
		{
			try
			{
				foreach (MemberInfo m in src.GetType().GetMembers())
				{
					if (m.MemberType != MemberTypes.Property)
						continue;
					PropertyInfo prop = GetType().GetProperty(m.Name);
					if (prop == null)
						continue;
					Object obj = prop.GetValue(src, null);
					if (obj == null)
						throw new InvalidDataEntryException("E1: " + m.Name + " is not authored properly");
				}
			}
			catch (System.Threading.ThreadAbortException)
			{
				// this happens when we stop a snapshot
				throw;
			}
			catch (InvalidDataEntryException)
			{
				throw;
			}
			catch (Exception ex)
			{
				DBG.LogEx(this, ex);
			}
		}

		// most properties are custom DiagElements, System.Array of those or simple C# properties (bool, int, string etc..)
		private Object CreateFromJson(string jsonFile, string json, Type t)
		{
			try
			{
				if (t == typeof(String))
				{
					// preserve string identity to cast back later
					return json;
				}
				// Activator needs a public parameterless constructor; a type that is not a
				// DiagElement, or one that fails to build, falls through to returning the raw JSON
				// text.
				DiagElement diag = Activator.CreateInstance(t) as DiagElement;
				if (diag != null)
				{
					// DiagElements are authored by external JSON files
					diag.ParseJson(jsonFile, json);
					return diag;
				}
			}
			catch (InvalidDataEntryException)
			{
				throw;
			}
			catch(Exception ex)
			{
				DBG.LogEx(this, ex);
			}
			return json;
		}

		// get the static JSON text - found either inplace in the document - or an external JSON file authored with '@' preceeding it
		private string GetJsonTextArr(string rootJs, string js, ref string jsfile)
		{
			// A property holding an array of '@' references is serialized by Newtonsoft with
			// indented layout, so ["@a.json","@b.json"] splits into @a.json and @b.json, each is
			// read recursively, and the result is rejoined as [textA,textB]; jsfile ends up as the
			// path of the last file read.
			if (js.StartsWith("[\r\n  \"@") || js.StartsWith("[\n  \"@"))
			{
				// JSON external authoring ?
				string[] fnames = js.Split(new string[] { ",", "\"", "\r", "\n", " ", "[", "]" }, StringSplitOptions.RemoveEmptyEntries);
				StringBuilder stb = new StringBuilder("[");
				for (int i = 0; i < fnames.Length - 1; i++)
				{
					stb.Append(GetJsonTextArr(rootJs, fnames[i], ref jsfile));
					stb.Append(",");
				}
				stb.Append(GetJsonTextArr(rootJs, fnames[fnames.Length - 1], ref jsfile));
				stb.Append("]");
				return stb.ToString();
			}
			else if (js.StartsWith("@"))
			{
				// JSON external authoring ?
				jsfile = System.IO.Path.GetFullPath(rootJs + "/../" + js.Substring(1));
				return CRYPT.Dec(jsfile);
			}
			return js;
		}

		public static long ParseInt(string s)
		{
			if (string.IsNullOrWhiteSpace(s))
				return 0;
			// "$1F" and "31" both give 31; blank text gives 0, and other bad text throws
			// FormatException.
			return s.StartsWith("$") ? long.Parse(s.Substring(1), System.Globalization.NumberStyles.HexNumber) : long.Parse(s);
		}

		public static ulong ParseUInt(string s)
		{
			if (string.IsNullOrWhiteSpace(s))
				return 0;
			return s.StartsWith("$") ? ulong.Parse(s.Substring(1), System.Globalization.NumberStyles.HexNumber) : ulong.Parse(s);
		}

		/// <summary>
		/// Uses the fewest whole bytes that cover bitlen, with lit putting the low byte first, so
		/// "$1234" at 16 bits gives 34 12 or else 12 34; bits above the width are dropped, and a
		/// width over 64 gives an empty array.
		/// </summary>
		public byte[] ParseInt(string s, int bitlen, bool lit)
		{
			ulong v = ParseUInt(s);
			if (bitlen <= 8)
				return new byte[1] { (byte)((v >> 0) & 0xFF) };

			if (lit)
			{
				if (bitlen <= 16) return new byte[] { (byte)((v >> 0) & 0xFF), (byte)((v >> 8) & 0xFF) };
				if (bitlen <= 24) return new byte[] { (byte)((v >> 0) & 0xFF), (byte)((v >> 8) & 0xFF), (byte)((v >> 16) & 0xFF) };
				if (bitlen <= 32) return new byte[] { (byte)((v >> 0) & 0xFF), (byte)((v >> 8) & 0xFF), (byte)((v >> 16) & 0xFF), (byte)((v >> 24) & 0xFF) };
				if (bitlen <= 64) return new byte[] { (byte)((v >> 0) & 0xFF), (byte)((v >> 8) & 0xFF), (byte)((v >> 16) & 0xFF), (byte)((v >> 24) & 0xFF), (byte)((v >> 32) & 0xFF), (byte)((v >> 40) & 0xFF), (byte)((v >> 48) & 0xFF), (byte)((v >> 56) & 0xFF) }.Take((bitlen + 7) / 8).ToArray();
				return new byte[0];
			}
			else
			{
				if (bitlen <= 16) return new byte[] { (byte)((v >> 8) & 0xFF), (byte)((v >> 0) & 0xFF) };
				if (bitlen <= 24) return new byte[] { (byte)((v >> 16) & 0xFF), (byte)((v >> 8) & 0xFF), (byte)((v >> 0) & 0xFF) };
				if (bitlen <= 32) return new byte[] { (byte)((v >> 24) & 0xFF), (byte)((v >> 16) & 0xFF), (byte)((v >> 8) & 0xFF), (byte)((v >> 0) & 0xFF) };
				if (bitlen <= 64) return new byte[] { (byte)((v >> 56) & 0xFF), (byte)((v >> 48) & 0xFF), (byte)((v >> 40) & 0xFF), (byte)((v >> 32) & 0xFF), (byte)((v >> 24) & 0xFF), (byte)((v >> 16) & 0xFF), (byte)((v >> 8) & 0xFF), (byte)((v >> 0) & 0xFF) }.Skip(8 - (bitlen + 7) / 8).ToArray();
				return new byte[0];
			}
		}

		/// <summary>
		/// Produces two uppercase hex digits per byte, each followed by a space, the last one
		/// included: "0A FF ".
		/// </summary>
		public static String GetHex(byte[] bb)
		{
			StringBuilder stb = new StringBuilder();
			foreach (byte b in bb)
				stb.Append(b.ToString("X02") + " ");
			return stb.ToString();
		}

		/// <summary>
		/// Tokens split on space, comma or semicolon are read two hex digits at a time, so
		/// "1A2B,3C" gives 1A 2B 3C and a lone digit gives one byte; empty tokens add nothing and
		/// pairs that fail to parse are dropped.
		/// </summary>
		public byte[] ParseFrame(string hex, int bitLen = 0 /*unknown*/)
		{
			List<byte> bb = new List<byte>();
			String[] ss = hex.Split(new char[] { ' ', ',', ';' });
			foreach (string s in ss)
			{
				String ns = s.Trim();
				if (ns.Length > 2)
				{
					// "..." ends the frame: with bitLen over 8 it appends bitLen/8 zero bytes (32
					// gives four), and any text after it is ignored.
					if (ns == "...")
					{
						if (bitLen > 8)
							bb.AddRange(new byte[bitLen / 8]);
						return bb.ToArray();
					}
					// Odd-length tokens get a leading zero, so "123" reads as 01 23.
					if (ns.Length % 2 == 1)
						ns = "0" + ns;
				}

				for (int i = 0; i < ns.Length; i += 2)
				{
					String ss2 = ns.Substring(i, Math.Min(2, ns.Length - i));
					try
					{
						bb.Add(byte.Parse(ss2, System.Globalization.NumberStyles.HexNumber));
					}
					catch (System.Threading.ThreadAbortException)
					{
						// this happens when we stop a snapshot
						throw;
					}
					catch { /* silent */ }
				}
			}
			return bb.ToArray();
		}

		public virtual String ToString()
		{
			return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
		}

		/// <summary>
		/// With jsonText null the text is read from jsonFile through CRYPT.Dec. Returns true once
		/// every property is handled and false only after an unexpected error was logged; bad JSON
		/// or bad entries throw InvalidDataEntryException.
		/// </summary>
		public bool ParseJson(String jsonFile, String jsonText)
		{
			try
			{
				JSONFile = jsonFile;
				JSON = jsonText ?? CRYPT.Dec(jsonFile);

				Newtonsoft.Json.Linq.JObject jo;
				jo = Newtonsoft.Json.JsonConvert.DeserializeObject(JSON) as Newtonsoft.Json.Linq.JObject;

				foreach (MemberInfo m in GetType().GetMembers())
				{
					try
					{
						if (m.MemberType != MemberTypes.Property)
							continue;

						if (!jo.ContainsKey(m.Name))
							continue; // this is ok, optional

						PropertyInfo pinfo = GetType().GetProperty(m.Name);
						if (!pinfo.CanWrite) // like SUB2/IdList
							continue;

						String junrollFile = jsonFile;
						Newtonsoft.Json.Linq.JToken jt = jo[m.Name];
						Type ptype = (m as PropertyInfo).PropertyType;

						// Every value passes through GetJsonTextArr, and junrollFile then holds
						// the file last read, so nested entries resolve their own '@' paths from
						// that file's folder.
						String jsonTextArr = GetJsonTextArr(jsonFile, jt.ToString(), ref junrollFile);

						if (ptype.IsArray)
						{
							// deal with JSON array
							// a json array if of format [ { .. }, { .. } ]
							Newtonsoft.Json.Linq.JArray jarr;
							jarr = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonTextArr) as Newtonsoft.Json.Linq.JArray;

							if (jarr.Count == 0)
								continue; // this is ok, optional
							int cnt = jarr[jarr.Count - 1].ToString() == "{}" ? jarr.Count - 1 : jarr.Count;  // the last {} is invalid json -we just pre-authored it as a convenience to add entries after it
							if (cnt == 0)
								continue;

							System.Array arr = Array.CreateInstance(ptype.GetElementType(), cnt);
							for (int i = 0; i < cnt; i++)
							{
								// Each element is rebuilt from its own JSON text, so DiagElement
								// elements parse recursively and string elements keep the plain
								// text.
								object objArr = CreateFromJson(junrollFile, jarr[i].ToString(), ptype.GetElementType());
								// store in array
								arr.SetValue(objArr, i);
							}
							// store array in field
							pinfo.SetValue(this, arr, null);
						}
						else
						{
							/* catch simple type conversions from string
							 * as per https://docs.microsoft.com/en-us/dotnet/standard/base-types/parsing-numeric-strings
							*/
							if (ptype == typeof(int))
							{
								// Scalars are parsed from the token text itself rather than the
								// resolved text, using plain decimal or invariant parsing; a bad
								// value becomes an E3 error for this property.
								pinfo.SetValue(this, int.Parse(jt.ToString()), null);
							}
							else if (ptype == typeof(long))
							{
								pinfo.SetValue(this, long.Parse(jt.ToString()), null);
							}
							else if (ptype == typeof(bool))
							{
								pinfo.SetValue(this, bool.Parse(jt.ToString()), null);
							}
							else if (ptype == typeof(DateTime))
							{
								pinfo.SetValue(this, DateTime.Parse(jt.ToString()), null);
							}
							else
							{
								/* convert to c# class DataModel */
								Object obj = CreateFromJson(junrollFile, jsonTextArr, ptype);
								// store
								pinfo.SetValue(this, obj, null);
							}
						}
					}
					catch (InvalidDataEntryException ide)
					{
						// Builds a path outward: an inner "E2: Invalid entry in: Foo/Id" under
						// property Bar becomes "E2: Invalid entry in: Bar/Foo/Id"; a message with fewer
						// than two ':', such as a JSON syntax error, is kept whole.
						string identifier = ide.Message.Substring(ide.Message.IndexOf(':', ide.Message.IndexOf(':') + 1) + 1).Trim();
						throw new InvalidDataEntryException("E2: Invalid entry in: " + m.Name + "/" + identifier);
					}
					catch (Exception ex)
					{
						// during testing
						DBG.LogEx(this, ex);
						// Keeps the original exception as the inner one and adds the property
						// name.
						throw new InvalidDataEntryException("E3: Invalid entry in: " + m.Name, ex);
					}
				}
				return true;
			}
			catch (Newtonsoft.Json.JsonReaderException ex)
			{
				// catch in launcher
				throw new InvalidDataEntryException(ex.Message);
			}
			catch (InvalidDataEntryException)
			{
				throw;
			}
			catch (Exception ex)
			{
				// during testing
				DBG.LogEx(this, ex);
			}
			return false;
		}

		public static string[] SplitTrim(string inp, char delim = ':')
		{
			// A lone "-" yields two null entries; otherwise every piece is trimmed, so " a : b "
			// gives "a" and "b", and null input throws.
			if (inp == "-")
				return new string[2];
			String[] split = inp.Split(new char[] { delim });
			String[] trim = new String[split.Length];
			for (int i = 0; i < trim.Length; i++)
				trim[i] = split[i].Trim();
			return trim;
		}
	}
}
