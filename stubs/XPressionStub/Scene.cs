// Scenes of the engine stand-in (see Engine.cs): a scene's named objects serve both as its published
// objects and as its scene objects, holding a text or a material.
using System.Collections.Generic;
using System.Linq;
using XPression;

namespace XPressionStub
{
    public class Scene : xpScene
    {
        public readonly string Name;
        internal readonly Dictionary<string, SceneObject> Objects;

        public Scene(string name, IDictionary<string, string> kinds)
        {
            Name = name;
            Objects = kinds.ToDictionary(kind => kind.Key, kind => new SceneObject(this, kind.Key, kind.Value == "material"));
        }

        /// <summary>A copy with objects of its own.</summary>
        public Scene Copy()
        {
            return new Scene(Name, Objects.ToDictionary(o => o.Key, o => o.Value.IsMaterial ? "material" : "text"));
        }

        public bool GetObjectByName(string name, out xpBaseObject baseObject)
        {
            Objects.TryGetValue(name, out SceneObject found);
            baseObject = found;
            return found != null;
        }
    }

    public class SceneObject : xpPublishedObject, xpTextObject
    {
        private readonly Scene scene;
        private string text = string.Empty;

        public SceneObject(Scene scene, string name, bool isMaterial)
        {
            this.scene = scene;
            Name = name;
            IsMaterial = isMaterial;
        }

        public string Name { get; }

        public bool IsMaterial { get; }

        public xpMaterial Material { get; private set; }

        public string Text
        {
            get { return text; }
            set { text = value; Engine.Print("\"{0}\" object \"{1}\" text \"{2}\"", scene.Name, Name, value); }
        }

        public bool GetPropertyInfo(int index, out string name, out PropertyType propType)
        {
            // The index is ignored, so every index gives the same name and the call returns true
            // even out of range. In the engine, by contrast, each index names a different property
            // of the object.
            name = Name;
            propType = IsMaterial ? PropertyType.pt_Material : PropertyType.pt_String;
            return true;
        }

        public bool GetPropertyInfo(int index, out string typeName, out string name)
        {
            typeName = IsMaterial ? "Quad" : "Text";
            name = Name;
            return true;
        }

        public void SetPropertyString(int index, string value)
        {
            Text = value;
        }

        public void SetPropertyMaterial(int index, int face, xpMaterial material)
        {
            Material = material;
            Engine.Print("\"{0}\" object \"{1}\" material \"{2}\"", scene.Name, Name, material.Name);
        }

        public void SetMaterial(int face, xpMaterial material)
        {
            SetPropertyMaterial(0, face, material);
        }
    }
}
