/*
 * Stores a 2D skeleton as a flat list of bones that point to their parent by name, each bone
 * carrying one or more image variants with a pivot. Skel answers every structural query (find,
 * children, depth, draw order, joint tip) by scanning that list, so names are the only link
 * between bones. The Copy methods build new Bone and Variant objects, but the Bitmap references
 * stay shared. Template builds preset skeletons from compact "name,parent,x,y" strings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

// Modello scheletrico 2D: ossa e immagini attaccate alle ossa.

class Variant
{
    public string Name = "base";
    public Bitmap Img;
    public PointF Pivot;
    public Variant Copy()
    {
        // Only the reference is copied, so the copy and the original point at the same Bitmap
        // object.
        return new Variant { Name = Name, Img = Img, Pivot = Pivot };
    }
}

class Bone
{
    public string Name = "osso";
    /// <summary>
    /// Null marks a root. Children and Depth resolve this through name lookups, so renaming a bone
    /// also means updating its children's Parent.
    /// </summary>
    public string Parent;
    public PointF Pos;                 // posto nel genitore (unita' immagine)
    /// <summary>
    /// Starts with one variant. The Img and Pivot shortcuts always use Vars[0], and V clamps into
    /// this list.
    /// </summary>
    public List<Variant> Vars = new List<Variant> { new Variant() };
    public int Z;                      // ordine di disegno
    public int View;

    // scorciatoie per la prima variante
    public Bitmap Img
    {
        get { return Vars[0].Img; }
        set { Vars[0].Img = value; }
    }
    public PointF Pivot
    {
        get { return Vars[0].Pivot; }
        set { Vars[0].Pivot = value; }
    }

    /// <summary>
    /// Clamps the index into range. With 2 variants, V(-1) returns Vars[0] and V(5) returns
    /// Vars[1].
    /// </summary>
    public Variant V(int i) { return Vars[Math.Max(0, Math.Min(Vars.Count - 1, i))]; }

    public Bone Copy()
    {
        var c = new Bone { Name = Name, Parent = Parent, Pos = Pos, Z = Z, View = View };
        // Each variant is copied, so renaming or replacing a variant on the copy leaves the
        // original bone untouched.
        c.Vars = Vars.Select(v => v.Copy()).ToList();
        return c;
    }
}

class Skel
{
    public List<Bone> Bones = new List<Bone>();

    public Bone Find(string n)
    {
        // Returns the first match, so a later bone with a duplicate name can't be reached by name.
        // UniqueName produces names that avoid this.
        return Bones.FirstOrDefault(b => b.Name == n);
    }
    public List<Bone> Children(string n)
    {
        // Called with null, this returns every root bone, because roots have Parent null.
        return Bones.Where(b => b.Parent == n).ToList();
    }
    public int Depth(Bone b)
    {
        int d = 0;
        // Counts hops up to a root. A parent name that Find doesn't resolve ends the walk, and the
        // cap of 50 stops a parent cycle from looping forever. For example, piede_sx → stinco_sx →
        // coscia_sx → bacino gives 3.
        while (b != null && b.Parent != null && d < 50) { b = Find(b.Parent); d++; }
        return d;
    }
    public Skel Copy()
    {
        var s = new Skel();
        foreach (var b in Bones) s.Bones.Add(b.Copy());
        return s;
    }
    public bool Ready { get { return Bones.Count > 0; } }
    public string UniqueName(string b)
    {
        string n = b; int i = 2;
        while (Find(n) != null) n = b + (i++);
        return n;
    }

    // Ossa in ordine di disegno (Z, poi ordine di inserimento).
    public List<Bone> DrawOrder()
    {
        // The original index is the tie-break, so bones with equal Z keep list order.
        return Bones.Select((b, i) => new { b, i })
            .OrderBy(x => x.b.Z).ThenBy(x => x.i).Select(x => x.b).ToList();
    }

    // 'Articolazione' = media dei figli se c'e' ed e' distante, altrimenti il centro dell'immagine di questo osso.
    public PointF Tip(Bone b)
    {
        var ch = Children(b.Name);
        if (ch.Count > 0)
        {
            // The joint is the average child offset in this bone's space. A length of 4 or less
            // counts as no usable direction, e.g. children that all sit on the origin.
            float tx = ch.Average(c => c.Pos.X), ty = ch.Average(c => c.Pos.Y);
            if (Math.Sqrt(tx * tx + ty * ty) > 4) return new PointF(tx, ty);
        }
        if (b.Img != null)
        {
            // Vector from the pivot to the image centre. A 40x100 image with pivot (20,0) gives
            // (0,50), whose length of 50 exceeds 6, so it is used.
            float tx = b.Img.Width / 2f - b.Pivot.X, ty = b.Img.Height / 2f - b.Pivot.Y;
            if (Math.Sqrt(tx * tx + ty * ty) > 6) return new PointF(tx, ty);
        }
        // Fallback that points 30 units along positive Y when neither children nor the image give
        // a direction.
        return new PointF(0, 30);
    }

    // Modelli: 0 oggetto unico, 1 umano, 2 quadrupede, 3 catena, 4 braccio.
    public static readonly string[] TemplateNames = {
        "Un solo oggetto", "Umano semplice", "Quadrupede", "Catena / coda / serpente", "Braccio meccanico" };

    public static Skel Template(int i)
    {
        string[] defs;
        switch (i)
        {
            case 1:
                defs = new[] { "bacino,,0,0", "torso,bacino,0,-10", "testa,torso,0,-80",
                    "braccio_sx,torso,-22,-70", "avambraccio_sx,braccio_sx,0,55",
                    "braccio_dx,torso,22,-70", "avambraccio_dx,braccio_dx,0,55",
                    "coscia_sx,bacino,-12,0", "stinco_sx,coscia_sx,0,70", "piede_sx,stinco_sx,0,70",
                    "coscia_dx,bacino,12,0", "stinco_dx,coscia_dx,0,70", "piede_dx,stinco_dx,0,70" };
                break;
            case 2:
                defs = new[] { "corpo,,0,0", "testa,corpo,70,-25", "coda,corpo,-70,-10",
                    "zampa_ant_sx,corpo,45,20", "zampa_ant_sx_giu,zampa_ant_sx,0,55",
                    "zampa_ant_dx,corpo,35,20", "zampa_ant_dx_giu,zampa_ant_dx,0,55",
                    "zampa_post_sx,corpo,-45,20", "zampa_post_sx_giu,zampa_post_sx,0,55",
                    "zampa_post_dx,corpo,-35,20", "zampa_post_dx_giu,zampa_post_dx,0,55" };
                break;
            case 3:
                defs = new[] { "seg1,,0,0", "seg2,seg1,60,0", "seg3,seg2,60,0",
                    "seg4,seg3,60,0", "seg5,seg4,60,0", "seg6,seg5,60,0" };
                break;
            case 4:
                defs = new[] { "base,,0,0", "braccio1,base,0,-30", "braccio2,braccio1,0,-90",
                    "polso,braccio2,0,-80", "pinza,polso,0,-30" };
                break;
            default:
                defs = new[] { "oggetto,,0,0" };
                break;
        }
        var s = new Skel();
        int z = 0;
        foreach (string d in defs)
        {
            // Each def is split into name, parent (empty for a root), x and y. Z increases in list
            // order, so preset bones draw in the order they are listed.
            string[] p = d.Split(',');
            s.Bones.Add(new Bone
            {
                Name = p[0],
                Parent = p[1].Length > 0 ? p[1] : null,
                Pos = new PointF(float.Parse(p[2]), float.Parse(p[3])),
                Z = z++
            });
        }
        return s;
    }
}
