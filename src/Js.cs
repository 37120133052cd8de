/*
 * Wraps JavaScriptSerializer to turn JSON text into loose dictionaries, lists and numbers and back
 * again. Helpers read those values leniently and deep-copy them by writing and then re-parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Collections;

static class Js
{
    static JavaScriptSerializer Ser()
    {
        // A new serializer is built on every call, with the length and nesting limits raised so
        // large documents parse.
        JavaScriptSerializer s=new JavaScriptSerializer(); s.MaxJsonLength=int.MaxValue; s.RecursionLimit=200; return s;
    }
    public static object Parse(string s){ return Ser().DeserializeObject(s); }
    public static string Write(object o){ return Ser().Serialize(o); }

    public static Dictionary<string,object> Obj(object o){ return o as Dictionary<string,object>; }
    /// <summary>
    /// Generic lists come back as they are and an ArrayList is copied into a new list; anything
    /// else yields an object array or null.
    /// </summary>
    public static IList<object> Arr(object o){ IList<object> l=o as IList<object>; if(l!=null)return l; ArrayList a=o as ArrayList; if(a!=null)return a.Cast<object>().ToList(); return o as object[]; }
    public static double Num(object o,double def){ if(o==null)return def; try{ return Convert.ToDouble(o,System.Globalization.CultureInfo.InvariantCulture);}catch{return def;} }
    /// <summary>
    /// Unlike Num, an empty string counts as absent and returns null rather than failing the
    /// conversion.
    /// </summary>
    public static double? NumN(object o){ if(o==null)return null; if(o is string && (string)o=="")return null; try{ return Convert.ToDouble(o,System.Globalization.CultureInfo.InvariantCulture);}catch{return null;} }
    public static object Clone(object o){ return Parse(Write(o)); }
    public static Dictionary<string,object> CloneObj(Dictionary<string,object> o){ return (Dictionary<string,object>)Parse(Write(o)); }
}
