/*
 * Models a character rig built from eight part images with named pivot points. Bone angles and
 * canvas-scaled lengths are derived from those pivots once every part is Ready. PartDef keeps each
 * image together with a darkened copy and the lowest opaque pixel of each column. Pose reads,
 * writes and blends pose dictionaries, falling back to defaults for missing keys. Anim holds such
 * frames plus playback settings and copies them deeply.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Collections;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Linq;

class PartDef
{
    public string Name;
    public Bitmap Img;       // original
    public Bitmap Dark;      // 0.68-shaded image
    public int Ox,Oy;
    public List<PointF> Low = new List<PointF>();
    public Dictionary<string,PointF> Piv = new Dictionary<string,PointF>();
    public int W { get { return Img!=null?Img.Width:0; } }
    public int H { get { return Img!=null?Img.Height:0; } }
    public void SetImage(Bitmap b)
    {
        Img=b; MakeDark();
    }
    public void MakeDark()
    {
        // The previous dark copy is disposed before it is replaced; a null image leaves Dark null.
        if(Dark!=null)Dark.Dispose();
        if(Img==null){Dark=null;return;}
        Dark=new Bitmap(Img.Width,Img.Height,PixelFormat.Format32bppArgb);
        BitmapData d=Img.LockBits(new Rectangle(0,0,Img.Width,Img.Height),ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);
        int[] px=new int[Img.Width*Img.Height];
        Marshal.Copy(d.Scan0,px,0,px.Length); Img.UnlockBits(d);
        for(int i=0;i<px.Length;i++)
        {
            int c=px[i],a=(c>>24)&0xff;
            // Alpha is kept, and each colour channel is scaled by 68/100 with integer rounding
            // down, so 255 becomes 173 and 100 becomes 68.
            int r=((c>>16)&0xff)*68/100,g=((c>>8)&0xff)*68/100,b=(c&0xff)*68/100;
            px[i]=(a<<24)|(r<<16)|(g<<8)|b;
        }
        BitmapData o=Dark.LockBits(new Rectangle(0,0,Dark.Width,Dark.Height),ImageLockMode.WriteOnly,PixelFormat.Format32bppArgb);
        Marshal.Copy(px,0,o.Scan0,px.Length); Dark.UnlockBits(o);
    }
    public void ComputeLow()
    {
        Low.Clear();
        if(Img==null)return;
        BitmapData d=Img.LockBits(new Rectangle(0,0,Img.Width,Img.Height),ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);
        int[] px=new int[Img.Width*Img.Height]; Marshal.Copy(d.Scan0,px,0,px.Length); Img.UnlockBits(d);
        for(int x=0;x<Img.Width;x++)
        {
            // Each column is scanned from the bottom up for the first pixel with alpha of at least
            // 40. Columns with no such pixel add nothing, so Low holds at most W points in
            // ascending x.
            int y=Img.Height-1; while(y>=0 && ((px[y*Img.Width+x]>>24)&0xff)<40)y--;
            if(y>=0)Low.Add(new PointF(x,y));
        }
    }
}

class Rig
{
    public string Name="Personaggio";
    public double KS=0.28, PS=0.25;
    public int SSF=3, BM=35;
    public string GameFolder="rig/";
    public Dictionary<string,object> RawData;

    public Dictionary<string,PartDef> Parts=new Dictionary<string,PartDef>();
    public static readonly string[] PartNames={"torso","torsoNH","head","thigh","shin","foot","armU","armL"};
    public static readonly Dictionary<string,string[]> PivotNames=new Dictionary<string,string[]>{
        {"torso",new[]{"HIP","SH","NECK"}},{"torsoNH",new[]{"HIP"}},{"head",new[]{"NECK"}},
        {"thigh",new[]{"HIP","KNEE"}},{"shin",new[]{"KNEE","ANK"}},{"foot",new[]{"ANK"}},
        {"armU",new[]{"SH","EL"}},{"armL",new[]{"EL","WR","GRIP"}}};

    /// <summary>
    /// A part counts only if it has an image and every listed pivot; GRIP is the one pivot that may
    /// be missing.
    /// </summary>
    public bool Ready { get { return PartNames.All(n=>Parts.ContainsKey(n)&&Parts[n].Img!=null&&PivotNames[n].All(k=>Parts[n].Piv.ContainsKey(k)||k=="GRIP")); } }
    /// <summary>
    /// Atan2 takes dx first, so the angle is measured from the +Y axis toward +X: a pivot straight
    /// below gives 0, and one straight to the right gives π/2.
    /// </summary>
    static double Ang(PointF p,PointF q){ return Math.Atan2(q.X-p.X,q.Y-p.Y); }
    /// <summary>
    /// Lengths come out in canvas pixels: with KS 0.28 and PS 0.25, KP is 1.12, so a 100 px source
    /// distance becomes 112.
    /// </summary>
    double Dist(PointF p,PointF q){ return Math.Sqrt((q.X-p.X)*(q.X-p.X)+(q.Y-p.Y)*(q.Y-p.Y)) * KP; }
    public double KP { get { return KS/PS; } } // canvas px per source px
    /// <summary>
    /// A missing pivot reads as (0,0) instead of throwing.
    /// </summary>
    PointF Pv(string part,string k){ PointF p; return Parts[part].Piv.TryGetValue(k,out p)?p:PointF.Empty; }

    public double BT,LT,BS,LS,BAU,LAU,BAL,LAL,BG,LG;
    public PointF ShRel, NeckRel; // canvas px offsets of SH/NECK pivots from HIP

    public void Compute()
    {
        // Returning early leaves the earlier results untouched rather than computing them from
        // (0,0) pivots.
        if(!Ready)return;
        BT=Ang(Pv("thigh","HIP"),Pv("thigh","KNEE")); LT=Dist(Pv("thigh","HIP"),Pv("thigh","KNEE"));
        BS=Ang(Pv("shin","KNEE"),Pv("shin","ANK"));    LS=Dist(Pv("shin","KNEE"),Pv("shin","ANK"));
        BAU=Ang(Pv("armU","SH"),Pv("armU","EL"));      LAU=Dist(Pv("armU","SH"),Pv("armU","EL"));
        BAL=Ang(Pv("armL","EL"),Pv("armL","WR"));      LAL=Dist(Pv("armL","EL"),Pv("armL","WR"));
        // The grip falls back to the wrist pivot, so BG and LG equal BAL and LAL when no GRIP is
        // set.
        PointF g=Parts["armL"].Piv.ContainsKey("GRIP")?Pv("armL","GRIP"):Pv("armL","WR");
        BG=Ang(Pv("armL","EL"),g);LG=Dist(Pv("armL","EL"),g);
        ShRel=new PointF((float)((Pv("torso","SH").X-Pv("torso","HIP").X)*KP),(float)((Pv("torso","SH").Y-Pv("torso","HIP").Y)*KP));
        NeckRel=new PointF((float)((Pv("torso","NECK").X-Pv("torso","HIP").X)*KP),(float)((Pv("torso","NECK").Y-Pv("torso","HIP").Y)*KP));
    }
}

static class Pose
{
    public static Dictionary<string,object> Default()
    {
        return (Dictionary<string,object>)Js.Parse("{\"legB\":[-4,4],\"legF\":[6,4],\"armB\":[8,8],\"armF\":[12,8],\"lean\":1,\"ts\":1,\"ss\":1,\"fpB\":null,\"fpF\":null,\"lift\":0,\"dx\":0,\"xs\":1,\"air\":null,\"groundAll\":false,\"head\":0,\"sword\":{\"on\":false,\"psi\":90,\"bl\":1,\"flare\":false,\"trail\":null,\"crescent\":null}}");
    }
    public static double N(Dictionary<string,object> p,string k,double def=0){ object v; return p.TryGetValue(k,out v)?Js.Num(v,def):def; }
    /// <summary>
    /// A missing key, a non-list value, a list that is too short or a non-numeric element all fall
    /// back to def.
    /// </summary>
    public static double A(Dictionary<string,object> p,string k,int i,double def=0){ object v; if(!p.TryGetValue(k,out v))return def; IList<object> a=Js.Arr(v); return a!=null && a.Count>i?Js.Num(a[i],def):def; }
    public static double? NN(Dictionary<string,object> p,string k){ object v; return p.TryGetValue(k,out v)?Js.NumN(v):null; }
    public static void SetA(Dictionary<string,object> p,string k,int i,double v)
    {
        // The pair is always rewritten as a new two-element array; the index not being set is read
        // from the old pair, or 0 if there is none.
        double a=A(p,k,0,0),b=A(p,k,1,0); if(i==0)a=v;else b=v; p[k]=new object[]{a,b};
    }
    public static bool B(Dictionary<string,object> p,string k){ object v; return p.TryGetValue(k,out v)&&v is bool&&(bool)v; }

    public static Dictionary<string,object> Blend(Dictionary<string,object> a,Dictionary<string,object> b,double k,Rig rig)
    {
        // At the ends the input dictionary itself is returned, not a copy, so edits to the result
        // change that pose.
        if(k<=0)return a; if(k>=1)return b;
        Dictionary<string,object> r=Js.CloneObj(a);
        foreach(string pr in new[]{"legB","legF","armB","armF"})
            r[pr]=new object[]{Lerp(A(a,pr,0,0),A(b,pr,0,0),k),Lerp(A(a,pr,1,0),A(b,pr,1,0),k)};
        foreach(string s in new[]{"lean","ts","ss","lift","dx","xs","head"})
            r[s]=Lerp(N(a,s,s=="ts"||s=="ss"||s=="xs"?1:0),N(b,s,s=="ts"||s=="ss"||s=="xs"?1:0),k);
        foreach(string fp in new[]{"fpB","fpF"})
        {
            double? va=NN(a,fp),vb=NN(b,fp);
            string pr=fp=="fpB"?"legB":"legF";
            // A foot value stays null only when both sides are null. Otherwise a missing side is
            // replaced by AutoFoot of its own leg pair, so the interpolation has two numbers.
            r[fp]=(va==null&&vb==null)?(object)null:Lerp(va ?? AutoFoot(A(a,pr,0,0),A(a,pr,1,0)),vb ?? AutoFoot(A(b,pr,0,0),A(b,pr,1,0)),k);
        }
        double? xa=NN(a,"air"),xb=NN(b,"air");
        r["air"]=(xa==null&&xb==null)?(object)null:Lerp(xa??Renderer.HipY(rig,a)+370,xb??Renderer.HipY(rig,b)+370,k);
        // Booleans and the sword object switch at k 0.5 instead of interpolating, and the sword
        // object is shared with the source pose, not copied.
        r["groundAll"]=(k<0.5?B(a,"groundAll"):B(b,"groundAll"));
        r["sword"]= k<0.5 ? (a.ContainsKey("sword")?a["sword"]:null) : (b.ContainsKey("sword")?b["sword"]:null);
        return r;
    }
    public static double Lerp(double a,double b,double k){ return a+(b-a)*k; }
    public static double AutoFoot(double a,double kb)
    {
        // The difference of the two values is taken as degrees, converted to radians, scaled by
        // 0.6, clamped to -0.9..0.7 and converted back. For -4 and 4 the difference is -8°, which
        // gives -4.8°; a 100° difference clamps to 0.7 rad, about 40.1°.
        return Math.Max(-0.9,Math.Min(0.7,(a-kb)*Math.PI/180*0.6))/(Math.PI/180);
    }
}

class Anim
{
    public string Name="nuova";
    public double Fps=8;
    public bool Loop=true;
    public int Fw=256,Fh=256;
    public double HipX0=125;
    public Dictionary<string,object> Extra=new Dictionary<string,object>();
    public List<Dictionary<string,object>> Frames=new List<Dictionary<string,object>>();
    public Anim Copy()
    {
        Anim b=new Anim{Name=Name,Fps=Fps,Loop=Loop,Fw=Fw,Fh=Fh,HipX0=HipX0};
        foreach(KeyValuePair<string,object> kv in Extra)b.Extra[kv.Key]=Js.Clone(kv.Value);
        // Extra values and frames are deep-copied by a JSON round trip, so editing the copy leaves
        // this animation unchanged.
        foreach(Dictionary<string,object> f in Frames)b.Frames.Add(Js.CloneObj(f));
        return b;
    }
}
