// Stand-in for the broadcast graphics engine that the program drives through COM, a host program and
// renderer that these machines lack. Plain in-memory objects implementing the interfaces of
// src/XPression/, with only what the program calls; it renders nothing and prints one line on standard
// output for each change of state. Set XPRESSION_ENGINE to "XPressionStub.Engine, XPressionStub".
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using XPression;

namespace XPressionStub
{
    public class Engine : xpEngine
    {
        private readonly Dictionary<string, Scene> scenes = new Dictionary<string, Scene>();
        private readonly List<xpMaterial> materials = new List<xpMaterial>();
        private readonly OutputFrameBuffer[] outputs = { new OutputFrameBuffer(), new OutputFrameBuffer() };
        private readonly Project project = new Project();
        private readonly Sequencer sequencer;

        public Engine()
        {
            sequencer = new Sequencer(outputs);
        }

        internal static void Print(string format, params object[] args)
        {
            Console.WriteLine("engine: " + format, args);
        }

        /// <summary>The item at index, or null where there is none.</summary>
        internal static T At<T>(IList<T> list, int index) where T : class
        {
            return index >= 0 && index < list.Count ? list[index] : null;
        }

        public xpSequencer Sequencer => sequencer;

        public xpProject ActiveProject => project;

        public int OutputFrameBufferCount => outputs.Length;

        public void ShowGUI(bool visible) { }

        /// <summary>
        /// Reads a project of this stand-in's own: JSON {"scene": {"object": "text" or "material"}}.
        /// </summary>
        public bool LoadProject(string fileName)
        {
            Dictionary<string, Dictionary<string, string>> file;
            try
            {
                file = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(fileName));
            }
            catch (Exception)
            {
                return false;
            }
            if (file == null)
            {
                return false;
            }
            lock (scenes)
            {
                scenes.Clear();
                foreach (var scene in file)
                {
                    scenes[scene.Key] = new Scene(scene.Key, scene.Value);
                }
            }
            project.FileName = fileName;
            Print("project \"{0}\" loaded with {1} scenes", fileName, file.Count);
            return true;
        }

        public void CloseProject()
        {
            lock (scenes)
            {
                scenes.Clear();
            }
            project.FileName = string.Empty;
            Print("project closed");
        }

        public bool SceneExistsByName(string name)
        {
            lock (scenes)
            {
                return scenes.ContainsKey(name);
            }
        }

        public bool GetSceneByName(string name, out xpScene scene, bool asCopy = true)
        {
            lock (scenes)
            {
                scenes.TryGetValue(name, out Scene found);
                scene = asCopy ? found?.Copy() : found;
            }
            return scene != null;
        }

        public bool GetOutputFrameBuffer(int index, out xpOutputFrameBuffer frameBuffer)
        {
            frameBuffer = At(outputs, index);
            return frameBuffer != null;
        }

        public int MaterialCount
        {
            get { lock (materials) return materials.Count; }
        }

        public bool GetMaterial(int index, out xpMaterial material)
        {
            lock (materials)
            {
                material = At(materials, index);
            }
            return material != null;
        }

        public xpMaterial CreateMaterial()
        {
            var material = new Material();
            lock (materials)
            {
                materials.Add(material);
            }
            return material;
        }

        public bool DeleteMaterial(xpMaterial material)
        {
            bool deleted;
            lock (materials)
            {
                deleted = materials.Remove(material);
            }
            if (deleted)
            {
                Print("material \"{0}\" deleted", material.Name);
            }
            return deleted;
        }
    }

    public class Project : xpProject
    {
        public string FileName { get; internal set; } = string.Empty;
    }

    public class OutputFrameBuffer : xpOutputFrameBuffer
    {
        internal readonly Dictionary<int, Scene> Layers = new Dictionary<int, Scene>();

        public bool GetSceneOnLayer(int layer, out xpScene scene)
        {
            lock (Layers)
            {
                Layers.TryGetValue(layer, out Scene found);
                scene = found;
            }
            return scene != null;
        }
    }

    public class Material : xpMaterial
    {
        private string name;

        public string Name
        {
            get { return name; }
            set { name = value; Engine.Print("material \"{0}\" made", value); }
        }

        public bool AddShader(string shaderName, int index, out xpBaseShader shader)
        {
            shader = shaderName == "Video" ? new VideoShader(this) : new Shader(shaderName, this);
            return true;
        }
    }

    public class Shader : xpBaseShader
    {
        private readonly string kind;
        private readonly Material material;

        public Shader(string kind, Material material)
        {
            this.kind = kind;
            this.material = material;
        }

        public string FileName { get; private set; }

        public void SetFileName(string fileName)
        {
            FileName = fileName;
            Engine.Print("material \"{0}\" has a {1} shader on \"{2}\"", material.Name, kind, fileName);
        }
    }

    public class VideoShader : Shader, xpVideoShader
    {
        public VideoShader(Material material) : base("Video", material) { }
    }
}
