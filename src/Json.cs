/*
 * Reads typed values out of the nested dictionaries that JavaScriptSerializer produces, and also
 * serializes objects to JSON and parses JSON text. Every reader returns a fallback instead of
 * throwing when the object is null, the key is absent or the value has the wrong type: null,
 * empty, 0 or false. Serialize and Parse are thin wrappers over JavaScriptSerializer, and Parse
 * turns any failure into null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
namespace Talvenix.Agent{public static class Json{
 public static Dictionary<string,object> Obj(Dictionary<string,object> o,string k){object v;return o!=null&&o.TryGetValue(k,out v)?v as Dictionary<string,object>:null;}
 /// <summary>
 /// A string is enumerable too, so it is excluded explicitly, and OfType silently drops elements
 /// that are not objects: [{"a":1}, 5] yields one dictionary.
 /// </summary>
 public static IEnumerable<Dictionary<string,object>> List(Dictionary<string,object> o,string k){object v;return o!=null&&o.TryGetValue(k,out v)&&v is IEnumerable&&!(v is string)?((IEnumerable)v).OfType<Dictionary<string,object>>():Enumerable.Empty<Dictionary<string,object>>();}
 public static IEnumerable<string> Strings(Dictionary<string,object> o,string k){object v;return o!=null&&o.TryGetValue(k,out v)&&v is IEnumerable&&!(v is string)?((IEnumerable)v).OfType<string>():Enumerable.Empty<string>();}
 /// <summary>
 /// Any non-null value is converted with the invariant culture, so the number 3 becomes "3" and a
 /// boolean becomes "True".
 /// </summary>
 public static string Str(Dictionary<string,object> o,string k){object v;return o!=null&&o.TryGetValue(k,out v)&&v!=null?Convert.ToString(v,CultureInfo.InvariantCulture):null;}
 /// <summary>
 /// The value is parsed through its string form, so a missing key, null, "1.5" or an overflowing
 /// number all give 0, and 0 cannot be told apart from absent.
 /// </summary>
 public static long Long(Dictionary<string,object> o,string k){object v;long n;return o!=null&&o.TryGetValue(k,out v)&&v!=null&&long.TryParse(Convert.ToString(v,CultureInfo.InvariantCulture),out n)?n:0L;}
 /// <summary>
 /// Unlike the other readers this returns null for a missing key, and also null if any element is
 /// neither int nor long, so a partial list is never returned.
 /// </summary>
 public static List<long> Longs(Dictionary<string,object> o,string k){object v;if(o==null||!o.TryGetValue(k,out v)||!(v is IEnumerable)||v is string)return null;var l=new List<long>();foreach(var x in (IEnumerable)v){if(x is int)l.Add((int)x);else if(x is long)l.Add((long)x);else return null;}return l;}
 /// <summary>
 /// Only a real boolean true counts; the string "true" gives false.
 /// </summary>
 public static bool Bool(Dictionary<string,object> o,string k){object v;return o!=null&&o.TryGetValue(k,out v)&&v is bool&&(bool)v;}
 public static string Serialize(object o){return new JavaScriptSerializer().Serialize(o);}
 public static Dictionary<string,object> Parse(string s){try{return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(s);}catch{return null;}}}}
