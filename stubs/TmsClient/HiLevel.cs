// Stand-in for the TM server's client library (the tag tree and the names of channels, RTUs and
// tags): only the members the project calls. There is no server: the tree is read from the file
// tmsTagTree.txt beside the executable, and without that file the tree is empty.
//
// The file's format, one item a line, fields separated by blanks, the name is the rest of the line
// (it may hold blanks, and may be left out); empty lines and lines starting with # are skipped:
//   ch  <ch> <name>                    a channel
//   rtu <ch> <rtu> <name>              an RTU
//   ts  <ch> <rtu> <point> <name>      a status tag (ТС, TagType 1)
//   tit <ch> <rtu> <point> <name>      an analog tag (ТИТ, TagType 2)
//   tii <ch> <rtu> <point> <name>      an accumulator tag (ТИИ, TagType 3)
// A tag puts its channel and RTU into the tree even without their own lines. The file is read as
// UTF-8.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace QUANOVAN.Eula.TmsClient
{
    public static class HiLevel
    {
        public enum TagType
        {
            Status = 1,
            Analog = 2,
            Accumulator = 3
        }

        public class TagStateEnum : IDisposable
        {
            TagTreeFile _data;

            public TagStateEnum(int cid)
            {
            }

            public void LoadData()
            {
                _data = TagTreeFile.Read();
            }

            public string GetChName(int cid, int ch)
            {
                if(_data == null)
                    LoadData();
                return TagTreeFile.Find(_data.ChNames, ch.ToString());
            }

            public string GetTagName(int cid, TagType tagType, int ch, int rtu, int point)
            {
                if(_data == null)
                    LoadData();
                return TagTreeFile.Find(_data.TagNames, TagTreeFile.TagKey(tagType, ch, rtu, point));
            }

            public void Dispose()
            {
                _data = null;
            }
        }

        public class RtuStateEnum : IDisposable
        {
            TagTreeFile _data;

            public RtuStateEnum(int cid)
            {
            }

            public void LoadData()
            {
                _data = TagTreeFile.Read();
            }

            public string GetRtuName(int ch, int rtu)
            {
                if(_data == null)
                    LoadData();
                return TagTreeFile.Find(_data.RtuNames, ch + "/" + rtu);
            }

            public void Dispose()
            {
                _data = null;
            }
        }

        public static class Fns
        {
            /// <summary>
            /// ch -> rtu -> tag type -> points, in the order of the file.
            /// </summary>
            public static Dictionary<int, Dictionary<int, Dictionary<TagType, List<int>>>> GetTagTree(int cid)
            {
                return TagTreeFile.Read().Tree;
            }
        }

        class TagTreeFile
        {
            const string FileName = "tmsTagTree.txt";

            public readonly Dictionary<int, Dictionary<int, Dictionary<TagType, List<int>>>> Tree =
              new Dictionary<int, Dictionary<int, Dictionary<TagType, List<int>>>>();
            public readonly Dictionary<string, string> ChNames = new Dictionary<string, string>();
            public readonly Dictionary<string, string> RtuNames = new Dictionary<string, string>();
            public readonly Dictionary<string, string> TagNames = new Dictionary<string, string>();

            public static string TagKey(TagType tagType, int ch, int rtu, int point)
            {
                return (int) tagType + "/" + ch + "/" + rtu + "/" + point;
            }

            // A name that the file does not give is empty.
            public static string Find(Dictionary<string, string> names, string key)
            {
                string name;
                return names.TryGetValue(key, out name) ? name : "";
            }

            public static TagTreeFile Read()
            {
                TagTreeFile f = new TagTreeFile();
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
                if(!File.Exists(path))
                    return f;

                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                for(int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    if(line.Length == 0 || line.StartsWith("#"))
                        continue;
                    try
                    {
                        f.AddLine(line);
                    }
                    catch(FormatException exc)
                    {
                        throw new InvalidDataException(String.Format("{0}, line {1}: {2}", path, i + 1, exc.Message));
                    }
                }
                return f;
            }

            void AddLine(string line)
            {
                string[] parts = line.Split(new char[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                string kind = parts[0].ToLowerInvariant();
                int numbers;
                switch(kind)
                {
                case "ch": numbers = 1; break;
                case "rtu": numbers = 2; break;
                case "ts": case "tit": case "tii": numbers = 3; break;
                default: throw new FormatException("unknown item '" + parts[0] + "' (ch, rtu, ts, tit or tii expected)");
                }

                // Takes the numbers one by one off the rest of the line; what is left is the name.
                string rest = parts.Length > 1 ? parts[1] : "";
                int[] n = new int[numbers];
                for(int k = 0; k < numbers; k++)
                {
                    string[] p = rest.Split(new char[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if(p.Length == 0 || !Int32.TryParse(p[0], out n[k]) || n[k] < 0)
                        throw new FormatException(kind + ": " + numbers + " numbers expected before the name");
                    rest = p.Length > 1 ? p[1] : "";
                }
                string name = rest.Trim();

                Dictionary<int, Dictionary<TagType, List<int>>> rtus;
                if(!Tree.TryGetValue(n[0], out rtus))
                    Tree[n[0]] = rtus = new Dictionary<int, Dictionary<TagType, List<int>>>();
                if(kind == "ch")
                {
                    ChNames[n[0].ToString()] = name;
                    return;
                }

                Dictionary<TagType, List<int>> types;
                if(!rtus.TryGetValue(n[1], out types))
                    rtus[n[1]] = types = new Dictionary<TagType, List<int>>();
                if(kind == "rtu")
                {
                    RtuNames[n[0] + "/" + n[1]] = name;
                    return;
                }

                TagType tt = kind == "ts" ? TagType.Status : kind == "tit" ? TagType.Analog : TagType.Accumulator;
                List<int> points;
                if(!types.TryGetValue(tt, out points))
                    types[tt] = points = new List<int>();
                // A point given twice is listed once, with the later name.
                if(!points.Contains(n[2]))
                    points.Add(n[2]);
                TagNames[TagKey(tt, n[0], n[1], n[2])] = name;
            }
        }
    }
}
