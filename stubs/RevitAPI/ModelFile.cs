// Stand-in for opening a Revit model: reads the stand-in's own JSON model format (see
// README.md) into a Document.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    public static class ModelFile
    {
        public static Document Load(string path) => Load(path, new ApplicationServices.Application());

        static Document Load(string path, ApplicationServices.Application application)
        {
            path = Path.GetFullPath(path);
            var json = (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(File.ReadAllText(path));
            // VersionNumber comes from the model file's "version" when it is present. Linked
            // models load through the same application, so the last file read sets it. In Revit,
            // it is the version of the running program.
            application.VersionNumber = Str(json, "version") ?? application.VersionNumber;
            application.AppearanceAssets.AddRange(List(json, "appearanceAssets").Select(ReadAsset));
            var document = new Document(application)
            {
                PathName = path,
                IsFamilyDocument = json.ContainsKey("family") && (bool)json["family"],
            };
            document.ActiveProjectLocation.Angle = Num(json, "projectAngle", 0);
            foreach (Dictionary<string, object> e in List(json, "elements"))
            {
                var element = ReadElement(e, path, application);
                document.Add(element);
                if (!(element is ElementType || element is Material))
                {
                    document.ViewElements.Add(element);
                }
            }
            // Project information is a plain Element here, with id int.MaxValue and only a name,
            // unlike Revit, where it is a ProjectInfo element.
            var info = new Element { Id = new ElementId(int.MaxValue), Name = "Project Information" };
            document.Add(info);
            document.ProjectInformation = info;
            // In a family document, OwnerFamily is the project information element here, unlike
            // Revit, where it is the document's Family.
            document.OwnerFamily = document.IsFamilyDocument ? info : null;
            if (json.TryGetValue("view", out var v))
            {
                var view = ReadView((Dictionary<string, object>)v);
                document.Add(view);
                document.ActiveView = view;
            }
            return document;
        }

        static Element ReadElement(Dictionary<string, object> e, string modelPath, ApplicationServices.Application application)
        {
            Element element;
            switch (Str(e, "class") ?? "Element")
            {
                case "ElementType": element = new ElementType { FamilyName = Str(e, "familyName") ?? "" }; break;
                case "FamilyInstance": element = new FamilyInstance(); break;
                case "Level": element = new Level(); break;
                case "Group": element = new Group(); break;
                case "Material": element = new Material { Appearance = e.ContainsKey("appearance") ? ReadAsset(e["appearance"]) : new Asset("") }; break;
                case "RevitLinkInstance":
                    element = new RevitLinkInstance
                    {
                        LinkedDocument = Load(Path.Combine(Path.GetDirectoryName(modelPath), Str(e, "link")), application),
                        LinkTransform = ReadTransform(e),
                    };
                    break;
                case "Element": element = new Element(); break;
                default: throw new InvalidDataException("Unknown element class " + Str(e, "class"));
            }
            element.Id = new ElementId((int)Num(e, "id", -1));
            element.Name = Str(e, "name") ?? "";
            element.TypeId = new ElementId((int)Num(e, "typeId", -1));
            element.GroupId = new ElementId((int)Num(e, "groupId", -1));
            element.Category = new Category(new ElementId((int)Num(e, "category", -1)));
            element.Geometry = ReadGeometry(e);
            return element;
        }

        static View ReadView(Dictionary<string, object> v)
        {
            View view;
            if (v.ContainsKey("is3D") && !(bool)v["is3D"])
            {
                view = new View();
            }
            else
            {
                var view3D = new View3D
                {
                    IsPerspective = v.ContainsKey("perspective") && (bool)v["perspective"],
                    Orientation = new ViewOrientation3D(Xyz(v, "eye") ?? XYZ.Zero, Xyz(v, "up") ?? XYZ.BasisZ, Xyz(v, "forward") ?? XYZ.BasisY),
                };
                if (v.TryGetValue("sun", out var s) && s is Dictionary<string, object> sun)
                {
                    var settings = new SunAndShadowSettings
                    {
                        SunAndShadowType = (SunAndShadowType)Enum.Parse(typeof(SunAndShadowType), Str(sun, "type") ?? "StillImage"),
                        Azimuth = Num(sun, "azimuth", 0),
                        Altitude = Num(sun, "altitude", 0),
                        RelativeToView = sun.ContainsKey("relativeToView") && (bool)sun["relativeToView"],
                        ActiveFrame = Num(sun, "activeFrame", 1),
                    };
                    settings.Frames.AddRange(List(sun, "frames").Select(Doubles));
                    view3D.SunAndShadowSettings = settings;
                }
                view = view3D;
            }
            view.Id = new ElementId((int)Num(v, "id", 1000000));
            view.Name = Str(v, "name") ?? "{3D}";
            return view;
        }

        static ModelGeometry ReadGeometry(Dictionary<string, object> e)
        {
            var geometry = new ModelGeometry();
            foreach (Dictionary<string, object> m in List(e, "meshes"))
            {
                var mesh = new ModelMesh
                {
                    MaterialId = new ElementId((int)Num(m, "material", -1)),
                    AppearanceOverride = m.ContainsKey("appearanceOverride") ? ReadAsset(m["appearanceOverride"]) : null,
                };
                var polymesh = mesh.Polymesh;
                polymesh.DistributionOfNormals = (DistributionOfNormals)Enum.Parse(typeof(DistributionOfNormals), Str(m, "distribution") ?? "OnEachFacet");
                polymesh.Points.AddRange(List(m, "points").Select(p => ToXyz(Doubles(p))));
                polymesh.Normals.AddRange(List(m, "normals").Select(p => ToXyz(Doubles(p))));
                polymesh.Uvs.AddRange(List(m, "uvs").Select(p => Doubles(p)).Select(p => new UV(p[0], p[1])));
                polymesh.Facets.AddRange(List(m, "facets").Select(p => Doubles(p)).Select(f => new PolymeshFacet((int)f[0], (int)f[1], (int)f[2])));
                geometry.Meshes.Add(mesh);
            }
            foreach (Dictionary<string, object> i in List(e, "instances"))
            {
                geometry.Instances.Add(new ModelInstance
                {
                    Name = Str(i, "name") ?? "",
                    SymbolId = new ElementId((int)Num(i, "symbolId", -1)),
                    Transform = ReadTransform(i),
                    Geometry = ReadGeometry(i),
                });
            }
            foreach (Dictionary<string, object> l in List(e, "lights"))
            {
                geometry.Lights.Add(new ModelLight { Asset = ReadAsset(l["asset"]), Transform = ReadTransform(l) });
            }
            return geometry;
        }

        /// <summary>
        /// "transform": {"origin", "basisX", "basisY", "basisZ"}, each defaulting to the identity's.
        /// </summary>
        static Transform ReadTransform(Dictionary<string, object> owner)
        {
            if (!owner.TryGetValue("transform", out var t))
            {
                return Transform.Identity;
            }
            var json = (Dictionary<string, object>)t;
            return new Transform(Xyz(json, "basisX") ?? XYZ.BasisX, Xyz(json, "basisY") ?? XYZ.BasisY, Xyz(json, "basisZ") ?? XYZ.BasisZ, Xyz(json, "origin") ?? XYZ.Zero);
        }

        /// <summary>
        /// An asset: {"name", "library", "properties": [{"name", "type", "value", "unit", "connected": [asset]}]}.
        /// </summary>
        static Asset ReadAsset(object a)
        {
            var json = (Dictionary<string, object>)a;
            var asset = new Asset(Str(json, "name") ?? "") { LibraryName = Str(json, "library") ?? "" };
            asset.Properties.AddRange(List(json, "properties").Select(p => ReadProperty((Dictionary<string, object>)p)));
            return asset;
        }

        static AssetProperty ReadProperty(Dictionary<string, object> p)
        {
            var name = Str(p, "name");
            p.TryGetValue("value", out var value);
            AssetProperty property;
            switch (Str(p, "type"))
            {
                case "String": property = new AssetPropertyString(name, (string)value); break;
                case "Integer": property = new AssetPropertyInteger(name, Convert.ToInt32(value)); break;
                case "Enum": property = new AssetPropertyEnum(name, Convert.ToInt32(value)); break;
                case "Boolean": property = new AssetPropertyBoolean(name, (bool)value); break;
                case "Double": property = new AssetPropertyDouble(name, Convert.ToDouble(value)); break;
                case "Float": property = new AssetPropertyFloat(name, Convert.ToSingle(value)); break;
                case "Distance":
                    var unit = (DisplayUnitType)Enum.Parse(typeof(DisplayUnitType), Str(p, "unit") ?? "DUT_DECIMAL_FEET");
                    property = new AssetPropertyDistance(name, Convert.ToDouble(value), unit);
                    break;
                case "DoubleArray2d": property = new AssetPropertyDoubleArray2d(name, Doubles(value)); break;
                case "DoubleArray3d": property = new AssetPropertyDoubleArray3d(name, Doubles(value)); break;
                case "DoubleArray4d": property = new AssetPropertyDoubleArray4d(name, Doubles(value)); break;
                case "Reference": property = new AssetProperty(name); break;
                default: throw new InvalidDataException("Unknown asset property type " + Str(p, "type"));
            }
            property.Connected.AddRange(List(p, "connected").Select(ReadAsset));
            return property;
        }

        static string Str(Dictionary<string, object> json, string key) => json.TryGetValue(key, out var v) ? v as string : null;
        static double Num(Dictionary<string, object> json, string key, double fallback) => json.TryGetValue(key, out var v) && v != null ? Convert.ToDouble(v) : fallback;
        static IEnumerable<object> List(Dictionary<string, object> json, string key) => json.TryGetValue(key, out var v) && v is object[] list ? list : new object[0];
        static double[] Doubles(object list) => ((object[])list).Select(Convert.ToDouble).ToArray();
        static XYZ ToXyz(double[] v) => new XYZ(v[0], v[1], v[2]);
        static XYZ Xyz(Dictionary<string, object> json, string key) => json.ContainsKey(key) ? ToXyz(Doubles(json[key])) : null;
    }
}
