using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace EmdsForArcGisPro3.Models;

/// <remarks />
[Serializable]
[DesignerCategory("code")]
[XmlType(AnonymousType = true)]
public class CDPCDPTradeOffs
{
    /// <remarks />
    [XmlElement("CDPTradeOff")]
    public CDPCDPTradeOffsCDPTradeOff[] CDPTradeOff { get; set; }
    /// <remarks />
    public string StorageStyle { get; set; }

    /// <remarks />
    public byte CDPTradeOffCount { get; set; }

    /// <remarks />
    public byte CalcMethodType { get; set; }

    /// <remarks />
    public byte CalcRefAlternativeAltIndex { get; set; }

    /// <remarks />
    public byte CalcRefAlternativeType { get; set; }

    /// <remarks />
    public short CalcReferenceLCLLindex { get; set; }

    /// <remarks />
    public byte CalcRefLCType { get; set; }

    /// <remarks />
    public byte ConsistencyIndexRatio { get; set; }

    /// <remarks />
    public string IsConsistencyCurrent { get; set; }

    /// <remarks />
    public string IsFullyConsistent { get; set; }

    /// <remarks />
    public string IsFullyRated { get; set; }

    /// <remarks />
    public string IsMinimalSetSelected { get; set; }

    /// <remarks />
    public byte TradeoffUIMethod { get; set; }
}

/// <remarks />
[Serializable]
[DesignerCategory("code")]
[XmlType(AnonymousType = true)]
public class CDPCDPTradeOffsCDPTradeOff
{
    /// <remarks />
    public byte TradeOffCounter { get; set; }

    /// <remarks />
    public string TradeOffKey { get; set; }

    /// <remarks />
    public string Forward { get; set; }

    /// <remarks />
    public string Inconsistent { get; set; }

    /// <remarks />
    public byte Rated { get; set; }

    /// <remarks />
    public byte Selected { get; set; }

    /// <remarks />
    public byte Value { get; set; }
}
