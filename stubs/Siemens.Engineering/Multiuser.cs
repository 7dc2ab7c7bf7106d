// Stand-in for the TIA Portal Openness API: the marking service of a multiuser local session.
// Not the real API; see Core.cs. A marking names its object by type and name ("Type",
// "Object"); marks by other users come from the state file, as a multiuser server would report them.
using System.Collections.Generic;
using System.Linq;

namespace Siemens.Engineering.Multiuser
{
    public enum MarkState { NotMarked, MarkedByMe, MarkedByOthers, Conflicted }

    public partial class LocalSession
    {
        public MarkingService MarkingService { get { return Child<MarkingService>("MarkingService"); } }
    }

    public class Marking : EngineeringObject
    {
        public MarkState MarkState { get { return Get<MarkState>("MarkState"); } }

        /// <summary>The marked object, found by type and name in the portal's projects; null when it is gone.</summary>
        public IEngineeringObject MarkedObject
        {
            get
            {
                IEngineeringObject root = this;
                while (root.Parent != null) root = root.Parent;
                var portal = root as TiaPortal;
                if (portal == null) return null;
                return portal.Projects.SelectMany(Walk).FirstOrDefault(o => o.GetType().Name == Get<string>("Type") && o.Name == Get<string>("Object"));
            }
        }

        static IEnumerable<EngineeringObject> Walk(EngineeringObject o)
        {
            yield return o;
            foreach (var child in o.Children.Values.SelectMany(g => g).ToList())
                foreach (var d in Walk(child)) yield return d;
        }
    }

    public class Markings
    {
        public IList<Marking> AllMarkings { get; internal set; }
        public IList<Marking> ConflictedMarkings { get; internal set; }
    }

    public class MarkStateInfo
    {
        public bool IsMarkable { get; internal set; }
        public MarkState MarkState { get; internal set; }
    }

    public class MarkingService : EngineeringObject
    {
        List<EngineeringObject> Stored { get { return Group("Markings"); } }

        public Markings GetMarkings()
        {
            var all = Stored.OfType<Marking>().ToList();
            return new Markings { AllMarkings = all, ConflictedMarkings = all.Where(m => m.MarkState == MarkState.Conflicted).ToList() };
        }

        Marking Of(IEngineeringObject obj)
        {
            var o = obj as EngineeringObject;
            return o == null ? null : Stored.OfType<Marking>().FirstOrDefault(m => m.Get<string>("Type") == o.GetType().Name && m.Get<string>("Object") == o.Name);
        }

        /// <summary>Whether the object can be marked (an object of a project with a name) and how it is marked now.</summary>
        public MarkStateInfo GetMarkStateInfo(IEngineeringObject obj)
        {
            var o = obj as EngineeringObject;
            if (o == null) return null;
            var marking = Of(obj);
            return new MarkStateInfo { IsMarkable = !string.IsNullOrEmpty(o.Name), MarkState = marking == null ? MarkState.NotMarked : marking.MarkState };
        }

        // Marking what another user marked makes it conflicted; marking one's own again changes nothing.
        public void MarkObjects(IEnumerable<IEngineeringObject> objects)
        {
            foreach (var obj in objects)
            {
                var marking = Of(obj);
                if (marking == null)
                {
                    marking = Add("Markings", new Marking());
                    marking.Set("Type", obj.GetType().Name);
                    marking.Set("Object", ((EngineeringObject)obj).Name);
                    marking.Set("MarkState", MarkState.MarkedByMe.ToString());
                }
                else if (marking.MarkState == MarkState.MarkedByOthers) marking.Set("MarkState", MarkState.Conflicted.ToString());
            }
        }

        // Unmarking drops one's own mark; what others marked stays marked by them.
        public void UnmarkObjects(IEnumerable<IEngineeringObject> objects)
        {
            foreach (var obj in objects)
            {
                var marking = Of(obj);
                if (marking == null) continue;
                if (marking.MarkState == MarkState.MarkedByMe) marking.Delete();
                else if (marking.MarkState == MarkState.Conflicted) marking.Set("MarkState", MarkState.MarkedByOthers.ToString());
            }
        }
    }
}
