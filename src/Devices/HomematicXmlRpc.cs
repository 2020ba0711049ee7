using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Xml;

namespace SOLNOTEC.Devices
	{
		/// <summary>
		/// XML-RPC marshalling for the HomeMatic CCU API.
		/// Integers beyond 32 bit are read back as doubles; dictionaries are marshalled as struct;
		/// null travels as nil.
		/// </summary>
		public static class HomematicXmlRpc
			{
				/// <summary>
				/// Each parameter becomes its own param element. With no parameters, an empty
				/// params element is still written. The method name is escaped like any other text.
				/// </summary>
				public static string call( string method, params object[] parameters )
				{
					var xml = new StringBuilder( "<?xml version=\"1.0\"?><methodCall><methodName>" );
					xml.Append( SecurityElement.Escape( method ) ).Append( "</methodName><params>" );

					foreach ( var parameter in parameters )
					{
						xml.Append( "<param>" );
						Value( xml, parameter );
						xml.Append( "</param>" );
					}

					xml.Append( "</params></methodCall>" );
					return xml.ToString();
				}

				public static string response( object result )
				{
					var xml = new StringBuilder( "<?xml version=\"1.0\"?><methodResponse><params><param>" );
					Value( xml, result );
					xml.Append( "</param></params></methodResponse>" );
					return xml.ToString();
				}

				/// <summary>
				/// faultCode and faultString travel as a struct, and a null message is sent as an
				/// empty string.
				/// </summary>
				public static string fault( int code, string message )
				{
					var data = new Dictionary<string, object>() { { "faultCode", code }, { "faultString", message ?? string.Empty } };
					var xml = new StringBuilder( "<?xml version=\"1.0\"?><methodResponse><fault>" );
					Value( xml, data );
					xml.Append( "</fault></methodResponse>" );
					return xml.ToString();
				}

				/// <summary>
				/// Appends exactly one value element. int, and a long within the i4 range, go out as
				/// i4; a larger long goes out as double. float, double and decimal use the round-trip
				/// "R" format in invariant culture, so 21.5 stays "21.5" under any system culture.
				/// </summary>
				private static void Value( StringBuilder xml, object value )
				{
					xml.Append( "<value>" );

					if ( value == null )
					{
						xml.Append( "<nil/>" );
					}
					else if ( value is bool )
					{
						xml.Append( "<boolean>" ).Append( ( bool) value ? "1" : "0" ).Append( "</boolean>" );
					}
					else if ( value is int || value is long && (long) value >= int.MinValue && (long) value <= int.MaxValue )
					{
						xml.Append( "<i4>" ).Append( Convert.ToInt64( value ).ToString( CultureInfo.InvariantCulture ) ).Append( "</i4>" );
					}
					else if ( value is double || value is float || value is decimal || value is long )
					{
						xml.Append( "<double>" ).Append( Convert.ToDouble( value ).ToString( "R", CultureInfo.InvariantCulture ) ).Append( "</double>" );
					}
					else if ( value is IDictionary<string, object> )
					{
						xml.Append( "<struct>" );
						foreach ( var pair in (IDictionary<string, object>) value )
						{
							xml.Append( "<member><name>" ).Append( SecurityElement.Escape( pair.Key ) ).Append( "</name>" );
							Value( xml, pair.Value );
							xml.Append( "</member>" );
						}
						xml.Append( "</struct>" );
					}
					else if ( value is IEnumerable<object> )
					{
						// Only collections typed as IEnumerable<object>, such as List<object> or
						// string[], become arrays. Other values, strings included, fall through to
						// escaped text from ToString.
						xml.Append( "<array><data>" );
						foreach ( var item in (IEnumerable<object>) value ) Value( xml, item );
						xml.Append( "</data></array>" );
					}
					else
					{
						xml.Append( "<string>" ).Append( SecurityElement.Escape( value.ToString() ) ).Append( "</string>" );
					}

					xml.Append( "</value>" );
				}

				public static object parseResponse( byte[] xml )
				{
					// Null or empty input, and any load or parse exception, give null. Loading
					// from a stream lets XmlDocument read the encoding from the declaration.
					if ( xml == null || xml.Length == 0 ) return null;

					try
					{
						var document = new XmlDocument();
						// With no resolver, DTDs and external entities referenced in the input are
						// not fetched.
						document.XmlResolver = null;
						using ( var stream = new MemoryStream( xml ) ) document.Load( stream );
						return parse( document );
					}
					catch
					{
						return null;
					}
				}

				public static object parseResponse( string xml )
				{
					return parse( load( xml ) );
				}

				private static object parse( XmlDocument document )
				{
					var root = document?.DocumentElement;
					if ( root == null || root.Name != "methodResponse" ) return null;

					// A fault returns a HomematicFault. faultCode is taken only when it parsed as
					// an int and is 0 otherwise; a missing faultString gives empty text.
					var fault = root["fault"];
					if ( fault != null )
					{
						var data = parseValue( child( fault, "value" ) ) as Dictionary<string, object>;
						var number = data != null && data.TryGetValue( "faultCode", out var code ) && code is int ? (int) code : 0;
						var message = data != null && data.TryGetValue( "faultString", out var text ) ? text as string : null;
						return new HomematicFault { Code = number, Text = message ?? string.Empty };
					}

					// Only the first param of the response is read, and a response with no params
					// gives null.
					var parameter = root["params"]?["param"];
					return parameter != null ? parseValue( child( parameter, "value" ) ) : null;
				}

				/// <summary>Parses a method call.</summary>
				public static Tuple<string, List<object>> parseCall( string xml )
				{
					var root = load( xml )?.DocumentElement;
					if ( root == null || root.Name != "methodCall" ) return null;

					var parameters = new List<object>();
					var list = root["params"];
					if ( list != null )
					{
						foreach ( XmlNode parameter in list.ChildNodes )
						{
							if ( parameter.Name == "param" ) parameters.Add( parseValue( child( parameter, "value" ) ) );
						}
					}

					// Returns the trimmed method name, or an empty string when it is missing,
					// along with the parsed params in order. Children other than param are
					// skipped.
					return Tuple.Create( root["methodName"]?.InnerText?.Trim() ?? string.Empty, parameters );
				}

				private static XmlDocument load( string xml )
				{
					if ( string.IsNullOrEmpty( xml ) ) return null;

					try
					{
						var document = new XmlDocument() { XmlResolver = null };
						// The text is trimmed first because anything before the XML declaration
						// makes LoadXml throw.
						document.LoadXml( xml.Trim() );
						return document;
					}
					catch
					{
						return null;
					}
				}

				/// <summary>
				/// Returns the first direct child with that name, or null; a null node also gives
				/// null.
				/// </summary>
				private static XmlNode child( XmlNode node, string name )
				{
					if ( node == null ) return null;
					foreach ( XmlNode child in node.ChildNodes ) if ( child.Name == name ) return child;
					return null;
				}

				private static object parseValue( XmlNode value )
				{
					if ( value == null ) return null;

					XmlNode content = null;
					foreach ( XmlNode child in value.ChildNodes ) if ( child.NodeType == XmlNodeType.Element ) { content = child; break; }
					// In XML-RPC a value with no element inside is a plain string, so its text is
					// returned as is.
					if ( content == null ) return value.InnerText;

					var text = content.InnerText ?? string.Empty;
					switch ( content.Name )
					{
						case "i4":
						case "i8":
						case "int":
							// Parsed as a long. For example, "3000000000" is beyond int range and
							// returns the double 3000000000.0, "42" returns the int 42, and
							// unreadable text returns 0.
							return long.TryParse( text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i ) ? ( i > int.MaxValue || i < int.MinValue ? (object) (double) i : (int) i ) : 0;

						case "boolean":
							// Only "1" or "true", in any letter case, count as true.
							return text.Trim() == "1" || text.Trim().Equals( "true", StringComparison.OrdinalIgnoreCase );

						case "double":
							return double.TryParse( text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d ) ? d : 0.0;

						case "nil":
							return null;

						case "struct":
						{
							var result = new Dictionary<string, object>();
							foreach ( XmlNode member in content.ChildNodes )
							{
								// Children other than member are skipped. A missing name becomes
								// the empty key, and a repeated name keeps the last value.
								if ( member.Name != "member" ) continue;
								var name = child( member, "name")?.InnerText ?? string.Empty;
								result[name] = parseValue( child( member, "value") );
							}
							return result;
						}

						case "array":
						{
							var result = new List<object>();
							var data = child( content, "data" );
							if ( data != null ) foreach ( XmlNode item in data.ChildNodes ) if ( item.Name == "value" ) result.Add( parseValue( item ) );
							return result;
						}

						default:
							// string and any other type name return the element's text.
							return text;
					}
				}

				/// <summary>
				/// Accepts what parseValue produces: a double, an int, a bool as 1.0 or 0.0, or
				/// numeric text in invariant culture. Anything else, null included, gives null.
				/// </summary>
				public static double? toDouble( object v )
				{
					if ( v is double d ) return d;
					if ( v is int i ) return i;
					if ( v is bool b ) return b ? 1.0 : 0.0;
					if ( v is string s && double.TryParse( s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed ) ) return parsed;
					return null;
				}

				/// <summary>
				/// Numbers are true when non-zero, and text is true only when it is "1" or "true".
				/// Other types give null.
				/// </summary>
				public static bool? toBool( object v )
				{
					if ( v is bool b ) return b;
					if ( v is int i ) return i != 0;
					if ( v is double d ) return d != 0;
					if ( v is string t ) return t == "1" || t.Equals( "true", StringComparison.OrdinalIgnoreCase );
					return null;
				}
			}
	}
