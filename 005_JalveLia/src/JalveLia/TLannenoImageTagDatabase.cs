/*
 * Stores an image tag that holds a metadata string, a format number and raw image bytes, and reads
 * and writes it through the stream helpers. The database subclass makes NewTag create image tags,
 * and TagMeta reads the metadata of a looked-up tag.
 */
using System;
using System.IO;
using NWEng_dotNET_core.JalveLia.Stream;

namespace JalveLia.RuntimeDatabase
{
  public class TLannenoImageTagDatabase : TLannenoTagDatabase
  {
    public override TLannenoTagInfo NewTag()
    {
      return new TLannenoImageTagInfo();
    }

    /// <summary>
    /// The lookup result is cast to the image type, so every tag in this database must have been
    /// created by NewTag.
    /// </summary>
    public string TagMeta(string tag, string lang)
    {
      TLannenoTagSourceType src = TLannenoTagSourceType.stNotFound;
      TLannenoTagInfo t = GetTag(tag, lang, ref src);
      string result = (t as TLannenoImageTagInfo).Meta;
      return result;
    }
  }

  public class TLannenoImageTagInfo : TLannenoTagInfo
  {
    private int fFormat;
    private byte[] zImageData;

    public TLannenoImageTagInfo()
    {
      Meta = "";
      fFormat = 0;
      zImageData = null;
    }

    public string AsBase64String
    {
      get => GetAsBase64String();
    }

    public System.IO.Stream AsStream
    {
      get => GetAsStream();
    }

    public string Meta { get; set; }

    /// <summary>
    /// Always uses the PNG data-URI prefix, whatever fFormat holds; no data gives just the prefix.
    /// </summary>
    private string GetAsBase64String()
    {
      return "data:image/png;base64," + Convert.ToBase64String(this.zImageData ?? new byte[0]);
    }

    private System.IO.Stream GetAsStream()
    {
      return new MemoryStream(this.zImageData ?? new byte[0]);
    }

    /// <summary>
    /// Reads the hint, the metadata and then an integer. A negative integer marks the newer layout:
    /// a version check and a format number follow, and then the size. A zero or positive integer is
    /// itself the image size, and the format stays 0.
    /// </summary>
    public override void LoadFromStream(System.IO.Stream stream)
    {
      fHint = stream.ReadString();
      this.Meta = stream.ReadString();

      int n;
      int i = stream.ReadInt();
      if (i >= 0)
      {
        n = 0;
        fFormat = 0;
      }
      else
      {
        n = -i;
        stream.ReadVersion(0, "TLannenoImageTagInfo.LoadFromStream");
        fFormat = stream.ReadInt();
      }

      if (zImageData != null) zImageData = null;
      if (n > 0) i = stream.ReadInt();
      if (i > 0)
      {
        // On a seekable stream, a size larger than the bytes remaining is rejected before the
        // buffer is allocated.
        if (stream.CanSeek && i > stream.Length - stream.Position)
          throw new InvalidDataException("Image size exceeds the remaining stream length.");
        zImageData = new byte[i];
        MemoryStream ms = new MemoryStream();
        stream.Read(zImageData, 0, i);
        stream = ms;
      }
    }

    /// <summary>
    /// Always writes the newer layout: -1 as the marker, 0 read back by ReadVersion, the format,
    /// the size (0 when there is no image) and then the bytes.
    /// </summary>
    public override void SaveToStream(System.IO.Stream stream)
    {
      stream.WriteString(fHint);
      stream.WriteString(Meta);
      stream.WriteInt(-1);
      stream.WriteInt(0);
      stream.WriteInt(fFormat);
      if (zImageData == null)
      {
        stream.WriteInt(0);
      }
      else
      {
        int n = zImageData.Length;
        stream.WriteInt(n);
        var t = zImageData;
        stream.WriteTBytes(t, n);
      }
    }
  }
}
