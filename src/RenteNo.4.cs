/*
 * Defines serializable preset records, shared catalogs and personal preset settings, each of which
 * resets its optional fields before deserialization, plus a small double-click detector for preset
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RenteNo;

internal sealed class PresetClicks
{
    private string last="";
    private double at=double.NegativeInfinity;

    /// <summary>
    /// Reports a double click when the same nonempty key is clicked again within 0.4 s without time
    /// going backwards. A hit clears last, so a third click starts over. Example: "a" at 1.0 then
    /// at 1.3 returns true, and a further click at 1.5 returns false.
    /// </summary>
    internal bool Click(string key,double now)
    {
        bool twice=key.Length>0&&key==last&&now>=at&&now-at<=0.4;
        last=twice?"":key;
        at=now;
        return twice;
    }

    internal void Clear(){last="";at=double.NegativeInfinity;}
}

[Serializable]
internal sealed class PresetRecord
{
    public int format=3;
    public int scaleFormat=2;
    public string id="";
    public string name="";
    public string species="Bjorn";
    public string style="classic";
    public bool enabled=true;
    public float[] position=new float[3];
    public float[] rotation=new float[3];
    public float[] scale={1f,1f,1f};
    public float[] seat=new float[3];
    public float[] seatRotation=new float[3];
    [OptionalField]public int placementFormat=1;
    [OptionalField]public string anchor="";
    [OptionalField]public string seatAnchor="";
    [OptionalField]public float[] reference={1f,1f,1f};
    [OptionalField]public PackPlacement packs=new PackPlacement();

    /// <summary>
    /// Fields marked OptionalField may be missing from older data, and objects built by the
    /// serializer skip field initializers, so the same defaults are set here before reading.
    /// </summary>
    [OnDeserializing]
    private void BeforeRead(StreamingContext context)
    {
        placementFormat=1;
        anchor=seatAnchor="";
        reference=new[]{1f,1f,1f};
        packs=new PackPlacement();
    }

    /// <summary>
    /// The vectors are cloned, so editing the copy's arrays leaves this record unchanged.
    /// </summary>
    internal PresetRecord Copy()=>new PresetRecord
    {
        format=format,scaleFormat=scaleFormat,id=id,name=name,species=species,style=style,enabled=enabled,
        position=(float[])position.Clone(),rotation=(float[])rotation.Clone(),scale=(float[])scale.Clone(),
        seat=(float[])seat.Clone(),seatRotation=(float[])seatRotation.Clone(),
        placementFormat=placementFormat,anchor=anchor,seatAnchor=seatAnchor,reference=(float[])reference.Clone(),packs=packs.Copy()
    };
}

[Serializable]
internal sealed class PresetCatalog
{
    public int revision;
    public int format=3;
    public Dictionary<string,string> styleDefaults=new();
    public int geometryFormat=2;
    public Dictionary<string,PresetRecord> geometryReferences=new();
    public string bjornDefault="";
    public string loxDefault="";
    public List<PresetRecord> presets=new();
    [OptionalField]public string scope="";

    [OnDeserializing]
    private void BeforeRead(StreamingContext context){scope="";}
}

[Serializable]
internal sealed class PersonalPresets
{
    [OptionalField]public int uiTheme;
    public int format=3;
    public float uiScale=1f;
    [OptionalField]public AnimalMapPreferences animalMap=new AnimalMapPreferences();
    public List<PresetRecord> presets=new();
    public List<string> favorites=new();
    public Dictionary<string,string> styleChoices=new();
    [OptionalField]public Dictionary<string,string> speciesChoices=new();
    [OptionalField]public string legacyChoiceScope="";
    [OptionalField]public Dictionary<string,string> scopedChoices=new();
    public string bjornChoice="";
    public string loxChoice="";

    [OnDeserializing]
    private void BeforeRead(StreamingContext context)
    {
        animalMap=new AnimalMapPreferences();
        speciesChoices=new Dictionary<string,string>();
        legacyChoiceScope="";
        scopedChoices=new Dictionary<string,string>();
    }
}
