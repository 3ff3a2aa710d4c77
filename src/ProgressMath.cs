/*
 * Validates and edits comma-separated Prefab:factor food lists and turns millisecond intervals
 * into weighted seconds. ExtendBearFoods passes both its input and its output through ParseMeats,
 * so either one being malformed raises FormatException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace RenteNo
{
    public static class ProgressMath
    {
        /// <summary>
        /// Only the prefab names here are used; the factors written come from the parameters.
        /// </summary>
        public const string AddedBearFoods = "Fish1:4,Fish2:4,Fish3:4,Fish4_cave:4,Fish5:4,Fish6:4,Fish7:4,Fish8:4,Fish9:4,Fish10:4,Fish11:4,Fish12:4,SerpentMeat:5";
        public static string ExtendBearFoods(string text, float fishFactor = 4f, float serpentFactor = 5f)
        {
            var current=ParseMeats(text); var additions=ParseMeats(AddedBearFoods);
            var values=text.Split(',');
            // Existing entries for the added prefabs are rewritten in place with the new factor,
            // while every other entry keeps its original text.
            for(int i=0;i<values.Length;i++) { string prefab=values[i].Trim().Split(':')[0]; if(additions.ContainsKey(prefab)) values[i]=prefab+":"+(prefab=="SerpentMeat"?serpentFactor:fishFactor).ToString(CultureInfo.InvariantCulture); }
            // Prefabs missing from the input are appended to the end.
            text=string.Join(",",values); foreach(var add in additions) if(!current.ContainsKey(add.Key)) text+=","+add.Key+":"+(add.Key=="SerpentMeat"?serpentFactor:fishFactor).ToString(CultureInfo.InvariantCulture);
            // This re-parse rejects the result if, for example, fishFactor is 6.
            ParseMeats(text); return text;
        }
        public static Dictionary<string,float> ParseMeats(string text)
        {
            var result=new Dictionary<string,float>(StringComparer.Ordinal);
            // Each item needs exactly one colon, a non-empty name, an invariant-culture factor
            // from 1 to 5 and a name not seen before. "Fish1:4.5" passes, while "Fish1:0.5" or a
            // repeated Fish1 throws.
            foreach(var item in text.Split(',')){var parts=item.Trim().Split(':'); if(parts.Length!=2||parts[0].Length==0||!float.TryParse(parts[1],NumberStyles.Float,CultureInfo.InvariantCulture,out var factor)||float.IsNaN(factor)||float.IsInfinity(factor)||factor<1f||factor>5f||result.ContainsKey(parts[0]))throw new FormatException("Foods must be unique Prefab:factor pairs with factors from 1 to 5.");result.Add(parts[0],factor);}
            if(result.Count==0)throw new FormatException("At least one meat is required."); return result;
        }
        /// <summary>
        /// The whole span counts once and the overlap with the meal adds (factor-1) more. For
        /// 0–10000 ms with a meal at 4000–6000 and factor 3: 10000+2000*2 = 14 s. The factor is
        /// clamped to 1–5, and spans with no overlap or a negative length add 0.
        /// </summary>
        public static double WeightedSeconds(double fromMs,double toMs,double mealStartMs,double mealEndMs,double factor)
        { double before=Math.Max(0,toMs-fromMs), othersMs=Math.Max(0,Math.Min(toMs,mealEndMs)-Math.Max(fromMs,mealStartMs)); return (before+othersMs*(Math.Max(1d,Math.Min(5d,factor))-1))/1000.0; }
        /// <summary>
        /// A start later than now yields 0 instead of a negative age.
        /// </summary>
        public static double AgeSeconds(long now,long start) { return Math.Max(0,now-start)/1000.0; }
    }
}
