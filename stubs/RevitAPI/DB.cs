// Stand-in for the Revit API's document, element, view and unit types: only the members the
// add-in calls, working on a model loaded by ModelFile.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Imitates the Revit document model in memory: Document keeps elements by ElementId.
    /// Element.SetEntity goes through Document.Modify into the open Transaction, and the change
    /// runs only at Commit. A document holds at most one open transaction, and disposing it without
    /// Commit drops its changes. Lengths convert through the foot, and views, sun settings and
    /// project location hold values set through internal setters.
    /// </summary>
    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(int id)
        {
            IntegerValue = id;
        }

        public int IntegerValue { get; }

        public bool Equals(ElementId other) => !(other is null) && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Doors = -2000023,
    }

    public class Category
    {
        public Category(ElementId id)
        {
            Id = id;
        }

        public ElementId Id { get; }
    }

    public class Element
    {
        readonly Dictionary<Guid, ExtensibleStorage.Entity> entities = new Dictionary<Guid, ExtensibleStorage.Entity>();

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public virtual string Name { get; internal set; } = "";
        public ElementId GroupId { get; internal set; } = ElementId.InvalidElementId;
        public Category Category { get; internal set; }
        internal ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        // What the exporter walks below this element.
        internal ModelGeometry Geometry { get; set; } = new ModelGeometry();

        public ElementId GetTypeId() => TypeId;

        public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema schema)
        {
            return entities.TryGetValue(schema.GUID, out var entity) ? entity : new ExtensibleStorage.Entity();
        }

        public void SetEntity(ExtensibleStorage.Entity entity)
        {
            Document.Modify(() => entities[entity.Schema.GUID] = entity);
        }
    }

    public class ElementType : Element
    {
        public string FamilyName { get; internal set; } = "";
    }

    public class FamilyInstance : Element { }

    public class Level : Element { }

    public class Group : Element { }

    public class RevitLinkInstance : Element
    {
        internal Document LinkedDocument { get; set; }
        internal Transform LinkTransform { get; set; } = Transform.Identity;
    }

    public class Material : Element
    {
        internal Asset Appearance { get; set; } = new Asset("");
    }

    public class View : Element { }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition;
            UpDirection = upDirection;
            ForwardDirection = forwardDirection;
        }

        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class View3D : View
    {
        internal ViewOrientation3D Orientation { get; set; }

        public bool IsPerspective { get; internal set; }
        public SunAndShadowSettings SunAndShadowSettings { get; internal set; }
        public ViewOrientation3D GetOrientation() => Orientation;
        public XYZ UpDirection => Orientation.UpDirection;
        // Revit's view direction points from the model towards the viewer.
        public XYZ ViewDirection => -Orientation.ForwardDirection;
        public XYZ RightDirection => Orientation.ForwardDirection.CrossProduct(Orientation.UpDirection);
    }

    public enum SunAndShadowType
    {
        StillImage,
        OneDayStudy,
        MultiDayStudy,
        Lighting,
    }

    /// <summary>
    /// Angles in radians. Studies keep one (azimuth, altitude) pair per frame.
    /// </summary>
    public class SunAndShadowSettings
    {
        internal List<double[]> Frames { get; } = new List<double[]>();

        public SunAndShadowType SunAndShadowType { get; internal set; }
        public double Azimuth { get; internal set; }
        public double Altitude { get; internal set; }
        public bool RelativeToView { get; internal set; }
        public double ActiveFrame { get; internal set; } = 1;

        double[] Frame(double frame) => Frames.Count == 0 ? new[] { Azimuth, Altitude } : Frames[(int)frame - 1];
        public double GetFrameAzimuth(double frame) => Frame(frame)[0];
        public double GetFrameAltitude(double frame) => Frame(frame)[1];
    }

    public class ProjectPosition
    {
        public ProjectPosition(double angle)
        {
            Angle = angle;
        }

        public double Angle { get; }
    }

    public class ProjectLocation
    {
        internal double Angle { get; set; }

        /// <summary>
        /// The point is ignored, and the answer carries only the angle, where Revit's
        /// ProjectPosition for a point also gives east-west, north-south and elevation.
        /// </summary>
        public ProjectPosition GetProjectPosition(XYZ point) => new ProjectPosition(Angle);
    }

    public class Document
    {
        readonly Dictionary<ElementId, Element> elements = new Dictionary<ElementId, Element>();
        internal readonly List<Element> ViewElements = new List<Element>();
        internal Transaction OpenTransaction;

        public Document(ApplicationServices.Application application)
        {
            Application = application;
        }

        public ApplicationServices.Application Application { get; }
        public string PathName { get; internal set; } = "";
        public bool IsFamilyDocument { get; internal set; }
        public Element OwnerFamily { get; internal set; }
        public Element ProjectInformation { get; internal set; }
        public View ActiveView { get; internal set; }
        public ProjectLocation ActiveProjectLocation { get; } = new ProjectLocation();

        public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id, out var e) ? e : null;

        internal void Add(Element element)
        {
            element.Document = this;
            elements.Add(element.Id, element);
        }

        internal void Modify(Action change)
        {
            if (OpenTransaction == null)
            {
                throw new InvalidOperationException("Attempt to modify the model outside of transaction.");
            }
            OpenTransaction.Changes.Add(change);
        }
    }

    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        Committed,
        RolledBack,
    }

    /// <summary>
    /// Changes made while started take effect at Commit; disposing without Commit drops them.
    /// </summary>
    public class Transaction : IDisposable
    {
        readonly Document document;
        internal readonly List<Action> Changes = new List<Action>();

        public Transaction(Document document)
        {
            this.document = document;
        }

        public TransactionStatus Start(string name)
        {
            if (document.OpenTransaction != null)
            {
                throw new InvalidOperationException("Another transaction is already open: " + name);
            }
            document.OpenTransaction = this;
            return TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (document.OpenTransaction != this)
            {
                throw new InvalidOperationException("The transaction has not been started.");
            }
            Changes.ForEach(change => change());
            document.OpenTransaction = null;
            return TransactionStatus.Committed;
        }

        public void Dispose()
        {
            if (document.OpenTransaction == this)
            {
                document.OpenTransaction = null;
            }
        }
    }

    public enum DisplayUnitType
    {
        DUT_METERS,
        DUT_CENTIMETERS,
        DUT_MILLIMETERS,
        DUT_DECIMAL_FEET,
        DUT_DECIMAL_INCHES,
    }

    public static class UnitTypeId
    {
        /// <summary>
        /// Gives a DisplayUnitType here; Revit's UnitTypeId members are ForgeTypeId values.
        /// </summary>
        public static DisplayUnitType Meters => DisplayUnitType.DUT_METERS;
    }

    /// <summary>
    /// Revit's internal length unit is the foot.
    /// </summary>
    public static class UnitUtils
    {
        static double FeetPerUnit(DisplayUnitType unit)
        {
            switch (unit)
            {
                case DisplayUnitType.DUT_METERS: return 1 / 0.3048;
                case DisplayUnitType.DUT_CENTIMETERS: return 1 / 30.48;
                case DisplayUnitType.DUT_MILLIMETERS: return 1 / 304.8;
                case DisplayUnitType.DUT_DECIMAL_INCHES: return 1 / 12.0;
                default: return 1;
            }
        }

        public static double ConvertFromInternalUnits(double value, DisplayUnitType unit) => value / FeetPerUnit(unit);
        public static double ConvertToInternalUnits(double value, DisplayUnitType unit) => value * FeetPerUnit(unit);
    }

    public class ModelPath
    {
        internal ModelPath(string path)
        {
            Path = path;
        }

        internal string Path { get; }
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.Path;
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        internal readonly List<Asset> AppearanceAssets = new List<Asset>();

        /// <summary>
        /// Fixed at 2021 unless set from within the assembly, where Revit reports the running
        /// version.
        /// </summary>
        public string VersionNumber { get; internal set; } = "2021";

        public IList<Asset> GetAssets(AssetType type) => type == AssetType.Appearance ? AppearanceAssets : new List<Asset>();
    }
}
