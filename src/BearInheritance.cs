/*
 * Derives bear variants from ancestry. BearGenes stores a bear's variant, three ancestor
 * generations of 2, 4 and 8 entries, a birth probability table, generation weights and a seed.
 * Child shifts two parents' ancestry up one generation. Probabilities weights that ancestry per
 * generation, and Complete stores the table and draws the variant deterministically from the
 * seed's SHA-256. Valid and Normalize reject malformed data, and Percentages renders a table in
 * tenths of a percent.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
namespace RenteNo {
  [DataContract]
  internal sealed class Ancestor{[DataMember]public string id="";[DataMember]public string variant="";internal Ancestor Copy()=>new Ancestor{id=id,variant=variant};}
  [DataContract]
  internal sealed class BearGenes{
    /// <summary>
    /// Valid accepts only schema 1.
    /// </summary>
    [DataMember]public int schema=1;
    [DataMember]public string id="";
    [DataMember]public string variant="";
    [DataMember]public string origin="";
    [DataMember]public Ancestor[]g1=BearInheritance.Unknown(2);
    [DataMember]public Ancestor[]g2=BearInheritance.Unknown(4);
    [DataMember]public Ancestor[]g3=BearInheritance.Unknown(8);
    /// <summary>
    /// Either empty or four probabilities in Variants order that sum to 1 within 1e-8.
    /// </summary>
    [DataMember]public double[]birth=Array.Empty<double>();
    /// <summary>
    /// Either empty or three non-negative generation weights with at least one positive.
    /// </summary>
    [DataMember]public double[]weights=Array.Empty<double>();
    [DataMember]public string seed="";
    [DataMember]public long conceptionToken;
  }
  internal static class BearInheritance{
    internal static readonly string[]Variants={"grizzly","brown","black","gray"};
    /// <summary>
    /// Weights for the parent, grandparent and great-grandparent generations.
    /// </summary>
    internal static readonly double[]DefaultWeights={.50,.30,.20};
    internal static readonly double[]DefaultFoundation={.25,.25,.25,.25};
    internal static bool Known(string v)=>Array.IndexOf(Variants,v)>=0;
    internal static bool Finite(double d)=>!double.IsNaN(d)&&!double.IsInfinity(d);
    /// <summary>
    /// Scales the values to sum to 1. Dividing by the maximum first keeps the sum finite for large
    /// inputs. Example: [0.5,0.3,0.2] becomes [1,0.6,0.4], whose sum is 2, giving [0.5,0.3,0.2]. It
    /// throws on null, wrong length, negative, non-finite or all-zero input.
    /// </summary>
    internal static double[]Normalize(double[]values,int count){
      if(values==null||values.Length!=count||values.Any(d=>!Finite(d)||d<0))throw new ArgumentException("Negative/non-finite genetic weight");
      double max=values.Max();if(max<=0)throw new ArgumentException("All genetic weights are zero");
      double sum=values.Sum(d=>d/max);return values.Select(d=>d/max/sum).ToArray();
    }
    internal static Ancestor[] Unknown(int count)=>Enumerable.Range(0,count).Select(_=>new Ancestor()).ToArray();
    /// <summary>
    /// A generation may be shorter than its cap, and ids are limited to 128 characters.
    /// </summary>
    private static bool Level(Ancestor[] a,int max)=>a!=null&&a.Length<=max&&a.All(p=>p!=null&&p.id!=null&&p.id.Length<=128&&p.variant!=null&&((p.id.Length==0&&p.variant.Length==0)||(p.id.Length>0&&Known(p.variant))));
    internal static bool Valid(BearGenes b)=>b!=null&&b.schema==1&&!string.IsNullOrEmpty(b.id)&&b.id.Length<=128&&Known(b.variant)&&
      Level(b.g1,2)&&Level(b.g2,4)&&Level(b.g3,8)&&b.seed!=null&&b.seed.Length<=128&&b.origin!=null&&b.birth!=null&&
      (b.birth.Length==0||(b.birth.Length==4&&b.birth.All(p=>Finite(p)&&p>=0&&p<=1)&&Math.Abs(b.birth.Sum()-1)<1e-8))&&b.weights!=null&&
      (b.weights.Length==0||(b.weights.Length==3&&b.weights.All(p=>Finite(p)&&p>=0)&&b.weights.Any(p=>p>0)));
    private static Ancestor Self(BearGenes b)=>Valid(b)?new Ancestor{id=b.id,variant=b.variant}:new Ancestor();
    /// <summary>
    /// Copies entries up to count and fills any gap with unknown ancestors, so Child always builds
    /// full 2/4/8 generations.
    /// </summary>
    private static Ancestor[]Pad(Ancestor[]a,int count)=>Enumerable.Range(0,count).Select(i=>a!=null&&i<a.Length?a[i].Copy():new Ancestor()).ToArray();
    /// <summary>
    /// The parents become g1, their g1 entries become g2, and their g2 entries become g3. Parents'
    /// g3 entries are not carried over, and an invalid parent counts as unknown.
    /// </summary>
    internal static BearGenes Child(BearGenes a,BearGenes b,string id){
      BearGenes c=new BearGenes();c.id=id;c.origin="inherited";
      c.g1=new[]{Self(a),Self(b)};
      c.g2=Pad(a?.g1,2).Concat(Pad(b?.g1,2)).ToArray();
      c.g3=Pad(a?.g2,4).Concat(Pad(b?.g2,4)).ToArray();
      return c;
    }
    /// <summary>
    /// Each known ancestor adds its generation weight divided by that generation's cap. Example
    /// with default weights: grizzly and black parents and four brown grandparents give 0.25, 0.3,
    /// 0.25, 0, which becomes 0.3125, 0.375, 0.3125, 0.
    /// </summary>
    internal static double[]Probabilities(BearGenes child,double[]weights){
      double[]w=Normalize(weights,3);
      double[]sum=new double[4];Ancestor[][]levels={child.g1,child.g2,child.g3};int[]cap={2,4,8};
      for(int i=0;i<3;i++){
        if(!Level(levels[i],cap[i]))throw new ArgumentException("Unbounded or invalid genetic snapshots");
        foreach(Ancestor p in levels[i]){int v=Array.IndexOf(Variants,p.variant);
          if(v>=0)sum[v]+=w[i]/cap[i];}
      }
      if(sum.All(d=>d==0))throw new ArgumentException("No weighted known ancestry; foundation required");
      return Normalize(sum,4);
    }
    internal static double Roll(string seed){
      // Reads the first eight hash bytes big-endian, keeps the top 53 bits and scales them into
      // [0,1), so the same seed always yields the same roll.
      using(SHA256 h=SHA256.Create()){byte[]b=h.ComputeHash(Encoding.UTF8.GetBytes(seed));ulong v=0;for(int i=0;i<8;i++)v=(v<<8)|b[i];return(v>>11)*1.1102230246251565E-16;}
    }
    internal static string Draw(double[]probabilities,string seed){
      double[]n=Normalize(probabilities,4);double x=Roll(seed);double sum=0;int fallback=0;
      // If rounding leaves the roll at or above the final cumulative sum, the last variant with
      // non-zero probability is returned.
      for(int i=0;i<4;i++){if(n[i]>0)fallback=i;sum+=n[i];if(x<sum)return Variants[i];}
      return Variants[fallback];
    }
    internal static BearGenes Complete(BearGenes child,double[]probabilities,double[]weights,string seed){
      // The weights are cloned, so later changes to the caller's array do not alter the record.
      child.birth=Normalize(probabilities,4);child.weights=(double[])weights.Clone();child.seed=seed;child.variant=Draw(child.birth,seed);return child;
    }
    internal static double[]Percentages(double[]p){
      // Largest-remainder rounding to tenths that always totals 100. Example: [1/3,1/3,1/3,0]
      // floors to 333, 333, 333, 0 with 1 unit left. The tie goes to index 0, giving 33.4, 33.3,
      // 33.3, 0.
      double[]n=Normalize(p,4);int[]units=n.Select(x=>(int)Math.Floor(x*1000)).ToArray();int left=1000-units.Sum();
      foreach(int i in Enumerable.Range(0,4).OrderByDescending(i=>n[i]*1000-units[i]).ThenBy(i=>i).Take(left))units[i]++;
      return units.Select(x=>x/10.0).ToArray();
    }
  }
}
