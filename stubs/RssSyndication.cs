// Replacement for the RSS package WilderMinds.RssSyndication, which the registry does not serve:
// only the members that Mod calls, written from those calls. Serialize writes an RSS 2.0 document.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace WilderMinds.RssSyndication
{
  public class Item
  {
    public Uri Link { get; set; }
    public string Title { get; set; }
    public string Body { get; set; }
    public DateTime PublishDate { get; set; }
  }

  public class Feed
  {
    public Uri Link { get; set; }
    public string Title { get; set; }
    public string Copyright { get; set; }
    public ICollection<Item> Items { get; set; } = new List<Item>();

    public string Serialize()
    {
      StringWriter sw = new StringWriter();
      using (XmlWriter w = XmlWriter.Create(sw, new XmlWriterSettings { Indent = true }))
      {
        w.WriteStartDocument();
        w.WriteStartElement("rss");
        w.WriteAttributeString("version", "2.0");
        w.WriteStartElement("channel");
        w.WriteElementString("title", Title);
        w.WriteElementString("link", Link?.ToString());
        w.WriteElementString("description", Title);
        w.WriteElementString("copyright", Copyright);
        foreach (Item item in Items)
        {
          w.WriteStartElement("item");
          w.WriteElementString("title", item.Title);
          w.WriteElementString("link", item.Link?.ToString());
          w.WriteElementString("guid", item.Link?.ToString());
          w.WriteElementString("description", item.Body);
          w.WriteElementString("pubDate", item.PublishDate.ToString("r"));
          w.WriteEndElement();
        }
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndDocument();
      }
      return sw.ToString();
    }
  }
}
