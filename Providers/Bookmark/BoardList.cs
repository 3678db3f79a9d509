/*
 * XML model of the local bookmark file: a "bookmark" root holding "board" elements with title and
 * url attributes.
 */
using System.Xml.Serialization;
using System.IO;

namespace Ixrodor.Providers.Bookmark
{
    [XmlRoot("bookmark")]
    public class BoardList
    {
        [XmlElement("board")]
        public BoardEntry[] boardList;

        public static BoardList Read()
        {
            var ser = new XmlSerializer(typeof(BoardList));

            try
            {
                // The file name is relative, so it is resolved against the process's current
                // directory.
                using (var src = new FileStream("boardlist.xml", FileMode.Open, FileAccess.Read))
                {
                    return (BoardList)ser.Deserialize(src);
                }
            }
            catch
            {
                // Any failure, such as a missing file or malformed XML, gives an instance whose
                // boardList is still null.
                return new BoardList();
            }
        }
    }

    [XmlType("board")]
    public class BoardEntry
    {
        [XmlAttribute]
        public string title;
        [XmlAttribute]
        public string url;
    }
}
