// Stand-in for the Autodesk DWG file format: a plain, line-based text drawing that Database.SaveAs writes and
// Database.ReadDwgFile reads back (the stand-in's ".dwg" files). A person can write or read one by hand.
//
// One item per line: KEYWORD, then positional values, then options key=value. Strings with spaces go in "double quotes"
// (\" and \\ escape); numbers use '.'. '#' starts a comment line. Items that hold others (containers and entities)
// end with a line END. Indentation is free. Handles (hexadecimal) are optional: objects without one get a new one.
//
//   DRAWING 1
//   LAYER "0" color=7                        layers (color = ACI); CLAYER "name" sets the current layer
//   DICTIONARY "AEC_PROPERTY_SET_DEFS"       an entry of the named objects dictionary (may nest DICTIONARY)
//     PSETDEF "Corridor Identity"            a property set definition (key=... when its entry key differs)
//       PROPERTY "Corridor Name" default=""
//     END
//   END
//   BLOCK "*Model_Space" 0 0 0               a block (x y z = origin) and its entities; model space is "*Model_Space"
//     SOLID "Corridor A:Pave" volume=100 layer="Road"    entity options: layer="..." color=N handle=H
//       PSET "Corridor Identity"             a property set on the entity (any entity may hold PSETs)
//         VALUE "Corridor Name" "Corridor A" (quoted = text; unquoted = number or true/false)
//       END
//     END
//     POLYLINE closed=1 width=0              then VERTEX x y lines
//     END
//     BLOCKREF "Block name" 0 0 0            a block reference at x y z
//     END
//     TINSURFACE "EG"                        then TRIANGLE x1 y1 z1 x2 y2 z2 x3 y3 z3 lines, and TRANSFORM lines
//     END                                    (one per transform operation)
//     CORRIDOR "Corridor A"                  then CODES "Pave" "Base" ..., BASELINE "name" enabled=1 (REGION "name"
//     END                                    lines, END), PSET items
//   END
//   LAYERGROUP "BIM SOLID"                   a layer group of the layer filter tree: MEMBER "layer" lines, nested
//   END                                      LAYERGROUP / LAYERFILTER items; allowdelete=0 for a fixed one
//
// For hand-written files: entities and PSETDEFs may also stand at the top level (they go to model space and to
// AEC_PROPERTY_SET_DEFS); a layer named by an entity but not declared is created.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.LayerManager;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.Civil.DatabaseServices;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DrawingFile
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ================================================================== writing

        public static string Write(Database db)
        {
            var w = new Writer();
            w.Line("# BIM SOLID Civil 3D stand-in drawing (plain text; format described in stubs/Civil3D/DrawingFile.cs)");
            w.Line("DRAWING 1");
            foreach (LayerTableRecord l in db.LayerTable.Records)
                w.Line("LAYER " + Q(l.Name) + " color=" + l.Color.ColorIndex + H(l));
            w.Line("CLAYER " + Q((db.Clayer.GetObjectInternal() as LayerTableRecord)?.Name ?? "0"));
            foreach (var e in db.NamedObjects.LiveEntries) WriteDictionaryEntry(w, e.Key, e.Value.GetObjectInternal());
            foreach (BlockTableRecord b in db.BlockTable.Records)
            {
                w.Open("BLOCK " + Q(b.Name) + " " + N(b.Origin.X) + " " + N(b.Origin.Y) + " " + N(b.Origin.Z) + H(b));
                foreach (var ent in b.Entities) WriteEntity(w, ent);
                w.Close();
            }
            foreach (LayerFilter f in db.LayerFilters.Root.NestedFilters) WriteFilter(w, db, f);
            return w.ToString();
        }

        /// <summary>
        /// Only dictionaries and property set definitions are written. Any other object in the
        /// named objects dictionary becomes a comment line and is gone after a reload, whereas a
        /// DWG file keeps it.
        /// </summary>
        private static void WriteDictionaryEntry(Writer w, string key, DBObject obj)
        {
            if (obj == null || obj.IsErased) return;
            if (obj is DBDictionary d)
            {
                w.Open("DICTIONARY " + Q(key) + H(d));
                foreach (var e in d.LiveEntries) WriteDictionaryEntry(w, e.Key, e.Value.GetObjectInternal());
                w.Close();
            }
            else if (obj is PropertySetDefinition def)
            {
                w.Open("PSETDEF " + Q(def.Name) + (string.Equals(key, def.Name, StringComparison.OrdinalIgnoreCase) ? "" : " key=" + Q(key)) + H(def));
                foreach (PropertyDefinition p in def.Definitions)
                    w.Line("PROPERTY " + Q(p.Name) + (p.DefaultData == null ? "" : " default=" + V(p.DefaultData)));
                w.Close();
            }
            else w.Line("# (not saved: " + obj.GetType().Name + " under key " + Q(key) + ")");
        }

        private static void WriteEntity(Writer w, Entity ent)
        {
            string common = " layer=" + Q(ent.Layer) + (ent.Color.ColorMethod == ColorMethod.ByLayer ? "" : " color=" + ent.Color.ColorIndex) + H(ent);
            switch (ent)
            {
                case Solid3d s:
                    // Only the name and volume fields are written, not the solid's shape, whereas
                    // a DWG file stores the body of a 3D solid.
                    w.Open("SOLID " + Q(s.Name ?? "") + " volume=" + N(s.Volume) + common);
                    break;
                case Polyline p:
                    w.Open("POLYLINE closed=" + (p.Closed ? 1 : 0) + " width=" + N(p.ConstantWidth) + common);
                    // Only X and Y of each vertex are written, so the bulges, per-vertex widths
                    // and elevation that an AutoCAD polyline stores are not kept.
                    foreach (var v in p._vertices) w.Line("VERTEX " + N(v.X) + " " + N(v.Y));
                    break;
                case BlockReference r:
                    // Only the block name and insertion point are written; the rotation, scale and
                    // attributes of a block reference are not.
                    w.Open("BLOCKREF " + Q(r.Name ?? "") + " " + N(r.Position.X) + " " + N(r.Position.Y) + " " + N(r.Position.Z) + common);
                    break;
                case TinSurface t:
                    w.Open("TINSURFACE " + Q(t.Name ?? "") + common);
                    // Each transform operation is written as a bare TRANSFORM line with no matrix,
                    // and it reads back as a SurfaceOperationTransformBy made by its parameterless
                    // constructor. In Civil 3D the operation holds the transform it applies.
                    foreach (var op in t._operations._items) if (op is SurfaceOperationTransformBy) w.Line("TRANSFORM");
                    foreach (var tri in t._triangles)
                        w.Line("TRIANGLE " + string.Join(" ", tri.Select(pt => N(pt.X) + " " + N(pt.Y) + " " + N(pt.Z))));
                    break;
                case Corridor c:
                    w.Open("CORRIDOR " + Q(c.Name ?? "") + common);
                    if (c.ShapeCodes.Count > 0) w.Line("CODES " + string.Join(" ", c.ShapeCodes.Select(Q)));
                    foreach (var b in c.Baselines)
                    {
                        w.Open("BASELINE " + Q(b.Name ?? "") + " enabled=" + (b.IsEnabled ? 1 : 0));
                        foreach (var r in b.BaselineRegions) w.Line("REGION " + Q(r.Name ?? ""));
                        w.Close();
                    }
                    break;
                default:
                    // Any other entity kind is left out with only a comment line, so it is gone
                    // after a save and reload, whereas a DWG file keeps every object.
                    w.Line("# (not saved: " + ent.GetType().Name + ")");
                    return;
            }
            foreach (var psId in ent._propertySets)
            {
                if (!(psId.GetObjectInternal() is PropertySet ps) || ps.IsErased) continue;
                var def = ps.Definition;
                w.Open("PSET " + Q(def?.Name ?? "") + H(ps));
                if (def != null)
                    foreach (PropertyDefinition p in def.Definitions)
                        if (ps._values.TryGetValue(p.Name, out var value) && value != null)
                            w.Line("VALUE " + Q(p.Name) + " " + V(value));
                w.Close();
            }
            w.Close();
        }

        private static void WriteFilter(Writer w, Database db, LayerFilter f)
        {
            // Only the name, the allowdelete flag, group members and nested filters are written. A
            // filter's expression, which AutoCAD keeps in LayerFilter.FilterExpression, is not
            // saved.
            w.Open((f is LayerGroup ? "LAYERGROUP " : "LAYERFILTER ") + Q(f.Name ?? "") + (f.AllowDelete ? "" : " allowdelete=0"));
            if (f is LayerGroup g)
                foreach (ObjectId id in g.LayerIds)
                    if (id.Database == db && id.GetObjectInternal() is LayerTableRecord l && !l.IsErased) w.Line("MEMBER " + Q(l.Name));
            foreach (LayerFilter n in f.NestedFilters) WriteFilter(w, db, n);
            w.Close();
        }

        private static string H(DBObject o) => " handle=" + o.Handle;
        private static string N(double d) => d.ToString("R", Inv);
        private static string Q(string s) => "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        private static string V(object v)
        {
            switch (v)
            {
                case bool b: return b ? "true" : "false";
                case double d: return N(d);
                case float f: return N(f);
                case int _: case long _: case short _: case decimal _: return Convert.ToString(v, Inv);
                default: return Q(Convert.ToString(v, Inv));
            }
        }

        private sealed class Writer
        {
            private readonly StringBuilder _sb = new StringBuilder();
            private int _depth;
            public void Line(string s) => _sb.Append(' ', _depth * 2).Append(s).Append('\n');
            public void Open(string s) { Line(s); _depth++; }
            public void Close() { _depth--; Line("END"); }
            public override string ToString() => _sb.ToString();
        }

        // ================================================================== reading

        public static void Read(Database db, string[] lines, string fileName) => new Reader(db, lines, fileName).ReadAll();

        private sealed class Token
        {
            public string Text;
            public bool Quoted;
            public string Key;
        }

        private sealed class Item
        {
            public int LineNo;
            public string Keyword;
            public List<Token> Args = new List<Token>();
            public Dictionary<string, Token> Options = new Dictionary<string, Token>(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class Reader
        {
            private readonly Database _db;
            private readonly string[] _lines;
            private readonly string _file;
            private int _i;
            private readonly List<Action> _fixups = new List<Action>();

            public Reader(Database db, string[] lines, string file) { _db = db; _lines = lines; _file = file; }

            public void ReadAll()
            {
                Item it;
                var filters = new LayerFilterTree();
                while ((it = Next()) != null)
                {
                    switch (it.Keyword)
                    {
                        case "DRAWING": break;
                        case "LAYER": ReadLayer(it); break;
                        case "CLAYER":
                            var name = Arg(it, 0);
                            _fixups.Add(() => _db.Clayer = Layer(name));
                            break;
                        case "DICTIONARY": ReadDictionary(it, _db.NamedObjects); break;
                        case "PSETDEF": ReadDefinition(it, _db.PropertySetDefinitionDictionary(true)); break;
                        case "BLOCK": ReadBlock(it); break;
                        case "LAYERGROUP":
                        case "LAYERFILTER": filters.Root.NestedFilters.Add(ReadFilter(it)); break;
                        case "END": throw Error(it, "END without an item to end");
                        default: ReadEntity(it, _db.ModelSpace); break;
                    }
                }
                foreach (var f in _fixups) f();
                _db.LayerFilters = filters;
            }

            private void ReadLayer(Item it)
            {
                var name = Arg(it, 0);
                var id = _db.FindLayer(name);
                LayerTableRecord rec;
                if (id.IsNull)
                {
                    SymbolTable.ValidateName(name);
                    rec = new LayerTableRecord { _name = name };
                    Add(rec, _db.LayerTable, it);
                    _db.LayerTable._records.Add(rec.ObjectId);
                }
                else rec = (LayerTableRecord)id.GetObjectInternal();
                if (it.Options.ContainsKey("color")) rec._color = Color.FromColorIndex(ColorMethod.ByAci, (short)Int(it, "color"));
            }

            private void ReadDictionary(Item it, DBDictionary parent)
            {
                var dict = new DBDictionary();
                Add(dict, parent, it);
                parent._entries.Add(new KeyValuePair<string, ObjectId>(Arg(it, 0), dict.ObjectId));
                Item c;
                while ((c = Child(it)) != null)
                {
                    if (c.Keyword == "DICTIONARY") ReadDictionary(c, dict);
                    else if (c.Keyword == "PSETDEF") ReadDefinition(c, dict);
                    else throw Error(c, "unexpected " + c.Keyword + " in DICTIONARY");
                }
            }

            private void ReadDefinition(Item it, DBDictionary parent)
            {
                var def = new PropertySetDefinition { _name = Arg(it, 0) };
                Add(def, parent, it);
                parent._entries.Add(new KeyValuePair<string, ObjectId>(Opt(it, "key") ?? def._name, def.ObjectId));
                Item c;
                while ((c = Child(it)) != null)
                {
                    if (c.Keyword != "PROPERTY") throw Error(c, "unexpected " + c.Keyword + " in PSETDEF");
                    def._definitions.Add(new PropertyDefinition(Arg(c, 0)) { DefaultData = c.Options.TryGetValue("default", out var d) ? Value(d) : null });
                }
            }

            private void ReadBlock(Item it)
            {
                var name = Arg(it, 0);
                var id = _db.BlockTable.Find(name);
                BlockTableRecord btr;
                if (id.IsNull)
                {
                    SymbolTable.ValidateName(name);
                    btr = new BlockTableRecord { _name = name };
                    Add(btr, _db.BlockTable, it);
                    _db.BlockTable._records.Add(btr.ObjectId);
                }
                else btr = (BlockTableRecord)id.GetObjectInternal();
                if (it.Args.Count >= 4) btr._origin = new Point3d(Num(it, 1), Num(it, 2), Num(it, 3));
                Item c;
                while ((c = Child(it)) != null) ReadEntity(c, btr);
            }

            private void ReadEntity(Item it, BlockTableRecord owner)
            {
                Entity ent;
                switch (it.Keyword)
                {
                    case "SOLID": ent = new Solid3d { _name = Arg(it, 0, ""), _volume = it.Options.ContainsKey("volume") ? Num(it, "volume") : 0 }; break;
                    case "POLYLINE": ent = new Polyline { _closed = Int(it, "closed", 0) != 0, _constantWidth = it.Options.ContainsKey("width") ? Num(it, "width") : 0 }; break;
                    case "BLOCKREF":
                        var br = new BlockReference(it.Args.Count >= 4 ? new Point3d(Num(it, 1), Num(it, 2), Num(it, 3)) : Point3d.Origin, ObjectId.Null);
                        var blockName = Arg(it, 0);
                        _fixups.Add(() =>
                        {
                            var id = _db.BlockTable.Find(blockName);
                            if (id.IsNull) throw Error(it, "no BLOCK named \"" + blockName + "\"");
                            br._blockId = id;
                        });
                        ent = br;
                        break;
                    case "TINSURFACE": ent = new TinSurface { _name = Arg(it, 0, "") }; break;
                    case "CORRIDOR": ent = new Corridor { _name = Arg(it, 0, "") }; break;
                    default: throw Error(it, "unknown item " + it.Keyword);
                }
                Add(ent, owner, it);
                owner._entities.Add(ent.ObjectId);
                var layerName = Opt(it, "layer") ?? "0";
                _fixups.Insert(0, () => ent._layerId = Layer(layerName));
                if (it.Options.ContainsKey("color")) ent._color = Color.FromColorIndex(ColorMethod.ByAci, (short)Int(it, "color"));

                Item c;
                while ((c = Child(it)) != null)
                {
                    switch (c.Keyword)
                    {
                        case "PSET": ReadPropertySet(c, ent); break;
                        case "VERTEX" when ent is Polyline pl: pl._vertices.Add(new Point2d(Num(c, 0), Num(c, 1))); break;
                        case "TRIANGLE" when ent is TinSurface t:
                            if (c.Args.Count != 9) throw Error(c, "TRIANGLE needs 9 numbers");
                            t._triangles.Add(new[] { P(c, 0), P(c, 3), P(c, 6) });
                            break;
                        case "TRANSFORM" when ent is TinSurface t2: t2._operations._items.Add(new SurfaceOperationTransformBy()); break;
                        case "CODES" when ent is Corridor co: co.ShapeCodes.AddRange(c.Args.Select(a => a.Text)); break;
                        case "BASELINE" when ent is Corridor co2:
                            var bl = new Baseline(Arg(c, 0, "")) { IsEnabled = Int(c, "enabled", 1) != 0 };
                            co2.Baselines.Add(bl);
                            Item r;
                            while ((r = Child(c)) != null)
                            {
                                if (r.Keyword != "REGION") throw Error(r, "unexpected " + r.Keyword + " in BASELINE");
                                bl.BaselineRegions.Add(new BaselineRegion(Arg(r, 0, "")));
                            }
                            break;
                        default: throw Error(c, "unexpected " + c.Keyword + " in " + it.Keyword);
                    }
                }
            }

            private void ReadPropertySet(Item it, Entity owner)
            {
                var ps = new PropertySet();
                Add(ps, owner, it);
                owner._propertySets.Add(ps.ObjectId);
                var defName = Arg(it, 0);
                _fixups.Add(() =>
                {
                    var dict = _db.PropertySetDefinitionDictionary(false);
                    var defId = dict == null ? ObjectId.Null : dict.LiveEntries.Select(e => e.Value)
                        .FirstOrDefault(id => id.GetObjectInternal() is PropertySetDefinition d && string.Equals(d.Name, defName, StringComparison.OrdinalIgnoreCase));
                    if (defId.IsNull) throw Error(it, "no PSETDEF named \"" + defName + "\" in AEC_PROPERTY_SET_DEFS");
                    ps._definitionId = defId;
                });
                Item c;
                while ((c = Child(it)) != null)
                {
                    if (c.Keyword != "VALUE" || c.Args.Count < 2) throw Error(c, "expected VALUE \"name\" value in PSET");
                    ps._values[c.Args[0].Text] = Value(c.Args[1]);
                }
            }

            private LayerFilter ReadFilter(Item it)
            {
                LayerFilter f = it.Keyword == "LAYERGROUP" ? new LayerGroup() : new LayerFilter();
                f.Name = Arg(it, 0);
                f._allowDelete = Int(it, "allowdelete", 1) != 0;
                Item c;
                while ((c = Child(it)) != null)
                {
                    if (c.Keyword == "MEMBER" && f is LayerGroup g)
                    {
                        var layerName = Arg(c, 0);
                        _fixups.Add(() => g.LayerIds.Add(Layer(layerName)));
                    }
                    else if (c.Keyword == "LAYERGROUP" || c.Keyword == "LAYERFILTER") f.NestedFilters.Add(ReadFilter(c));
                    else throw Error(c, "unexpected " + c.Keyword + " in " + it.Keyword);
                }
                return f;
            }

            // ---- helpers

            private void Add(DBObject obj, DBObject owner, Item it)
            {
                long handle = 0;
                var h = Opt(it, "handle");
                if (h != null && !long.TryParse(h, NumberStyles.HexNumber, Inv, out handle)) throw Error(it, "bad handle " + h);
                // Handles below Database.FirstFreeHandle are dropped and the object gets a new
                // handle. Such an object reads back under a handle other than the one in the file,
                // while a DWG file keeps every handle.
                if (handle != 0 && handle < Database.FirstFreeHandle) handle = 0;
                _db.AddObject(obj, owner.ObjectId, handle, false);
            }

            /// <summary>The layer's id; a layer not declared in the file is created.</summary>
            private ObjectId Layer(string name)
            {
                var id = _db.FindLayer(name);
                if (!id.IsNull) return id;
                SymbolTable.ValidateName(name);
                var rec = new LayerTableRecord { _name = name };
                _db.AddObject(rec, _db.LayerTableId, 0, false);
                _db.LayerTable._records.Add(rec.ObjectId);
                return rec.ObjectId;
            }

            /// <summary>The next item inside parent, or null at parent's END.</summary>
            private Item Child(Item parent)
            {
                var c = Next();
                if (c == null) throw Error(parent, parent.Keyword + " has no END");
                return c.Keyword == "END" ? null : c;
            }

            private Item Next()
            {
                while (_i < _lines.Length)
                {
                    int lineNo = ++_i;
                    var toks = Tokenize(_lines[lineNo - 1], lineNo);
                    if (toks.Count == 0) continue;
                    var item = new Item { LineNo = lineNo, Keyword = toks[0].Text.ToUpperInvariant() };
                    foreach (var t in toks.Skip(1))
                        if (t.Key != null) item.Options[t.Key] = t; else item.Args.Add(t);
                    return item;
                }
                return null;
            }

            private List<Token> Tokenize(string line, int lineNo)
            {
                var result = new List<Token>();
                int i = 0;
                while (true)
                {
                    while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
                    if (i >= line.Length) break;
                    if (line[i] == '#' && result.Count == 0) break;
                    var sb = new StringBuilder();
                    bool quotedStart = line[i] == '"', anyQuote = false;
                    while (i < line.Length && !char.IsWhiteSpace(line[i]))
                    {
                        if (line[i] == '"')
                        {
                            anyQuote = true;
                            i++;
                            while (true)
                            {
                                if (i >= line.Length) throw new InvalidDataException($"{_file}:{lineNo}: unclosed quote");
                                char ch = line[i++];
                                if (ch == '"') break;
                                if (ch == '\\' && i < line.Length) ch = line[i++];
                                sb.Append(ch);
                            }
                        }
                        else sb.Append(line[i++]);
                    }
                    var tok = new Token { Text = sb.ToString(), Quoted = anyQuote };
                    if (!quotedStart)
                    {
                        int eq = tok.Text.IndexOf('=');
                        if (eq > 0) { tok.Key = tok.Text.Substring(0, eq); tok.Text = tok.Text.Substring(eq + 1); }
                    }
                    result.Add(tok);
                }
                return result;
            }

            private Exception Error(Item it, string message) => new InvalidDataException($"{_file}:{it.LineNo}: {message}");

            private string Arg(Item it, int index, string fallback = null)
            {
                if (index < it.Args.Count) return it.Args[index].Text;
                if (fallback != null) return fallback;
                throw Error(it, it.Keyword + " needs a value at position " + (index + 1));
            }

            private static string Opt(Item it, string key) => it.Options.TryGetValue(key, out var t) ? t.Text : null;

            private double Num(Item it, int index)
            {
                if (!double.TryParse(Arg(it, index), NumberStyles.Float, Inv, out var d)) throw Error(it, "not a number: " + Arg(it, index));
                return d;
            }

            private double Num(Item it, string key)
            {
                if (!double.TryParse(Opt(it, key), NumberStyles.Float, Inv, out var d)) throw Error(it, key + " is not a number");
                return d;
            }

            private int Int(Item it, string key, int fallback = 0)
            {
                var s = Opt(it, key);
                if (s == null) return fallback;
                if (!int.TryParse(s, NumberStyles.Integer, Inv, out var v)) throw Error(it, key + " is not a whole number");
                return v;
            }

            private Point3d P(Item it, int index) => new Point3d(Num(it, index), Num(it, index + 1), Num(it, index + 2));

            private static object Value(Token t)
            {
                if (t.Quoted) return t.Text;
                if (string.Equals(t.Text, "true", StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(t.Text, "false", StringComparison.OrdinalIgnoreCase)) return false;
                if (int.TryParse(t.Text, NumberStyles.Integer, Inv, out var i)) return i;
                if (double.TryParse(t.Text, NumberStyles.Float, Inv, out var d)) return d;
                return t.Text;
            }
        }
    }
}
