// Sequencer of the engine stand-in (see Engine.cs): groups hold take items; the program calls it from
// its window's thread and from its cleanup worker, so every list is used under one lock.
using System.Collections.Generic;
using System.Linq;
using XPression;

namespace XPressionStub
{
    public class Sequencer : xpSequencer
    {
        private readonly object sync = new object();
        private readonly List<TakeItem> items = new List<TakeItem>(); // every take item, in the order made
        private readonly List<TakeItemGroup> groups = new List<TakeItemGroup>();
        private readonly OutputFrameBuffer[] outputs;
        private int lastID;

        public Sequencer(OutputFrameBuffer[] outputs)
        {
            this.outputs = outputs;
        }

        public int ItemCount
        {
            get { lock (sync) return items.Count; }
        }

        public bool GetTakeItemByIndex(int index, out xpTakeItem takeItem)
        {
            lock (sync)
            {
                takeItem = Engine.At(items, index);
            }
            return takeItem != null;
        }

        public int GroupCount
        {
            get { lock (sync) return groups.Count; }
        }

        public bool GetGroup(int index, out xpTakeItemGroup group)
        {
            lock (sync)
            {
                group = Engine.At(groups, index);
            }
            return group != null;
        }

        public bool GetGroupByName(string name, out xpTakeItemGroup group)
        {
            lock (sync)
            {
                group = groups.FirstOrDefault(g => g.Name == name);
            }
            return group != null;
        }

        public bool CreateGroup(string name, xpTakeItemGroup parent, out xpTakeItemGroup group)
        {
            TakeItemGroup made;
            lock (sync)
            {
                // The parent argument is ignored, so every group sits at the top of the list,
                // unlike the engine, which makes the new group inside the parent it is given.
                made = new TakeItemGroup(++lastID, name, sync);
                groups.Add(made);
            }
            group = made;
            Engine.Print("group {0} \"{1}\" made", made.ID, name);
            return true;
        }

        public bool CreateTakeItem(xpScene scene, xpTakeItemGroup group, out xpTakeItem takeItem)
        {
            TakeItem made;
            lock (sync)
            {
                made = new TakeItem(++lastID, (Scene)scene, (TakeItemGroup)group, outputs);
                items.Add(made);
                made.Group?.Items.Add(made);
            }
            takeItem = made;
            Engine.Print("take item {0} of scene \"{1}\" made in group \"{2}\"", made.ID, made.Scene.Name, made.Group?.Name);
            return true;
        }

        /// <summary>Deletes a take item, or a group with its take items.</summary>
        public void DeleteTakeItemByID(int id)
        {
            lock (sync)
            {
                TakeItemGroup group = groups.Find(g => g.ID == id);
                if (group != null)
                {
                    groups.Remove(group);
                    items.RemoveAll(group.Items.Contains);
                    Engine.Print("group {0} \"{1}\" deleted", id, group.Name);
                    return;
                }
                TakeItem item = items.Find(i => i.ID == id);
                if (item != null)
                {
                    items.Remove(item);
                    item.Group?.Items.Remove(item);
                    Engine.Print("take item {0} \"{1}\" deleted", id, item.Name);
                }
            }
        }
    }

    public class TakeItem : xpTakeItem
    {
        internal readonly Scene Scene;
        internal readonly TakeItemGroup Group;
        private readonly OutputFrameBuffer[] outputs;
        private string name;
        private int frameBufferIndex;

        public TakeItem(int id, Scene scene, TakeItemGroup group, OutputFrameBuffer[] outputs)
        {
            ID = id;
            Scene = scene;
            Group = group;
            this.outputs = outputs;
        }

        public int ID { get; }

        public string Name
        {
            get { return name; }
            set { name = value; Engine.Print("take item {0} named \"{1}\"", ID, value); }
        }

        public OnlineState State { get; private set; }

        public int FrameBufferIndex
        {
            get { return frameBufferIndex; }
            set { frameBufferIndex = value; Engine.Print("take item {0} \"{1}\" on output {2}", ID, name, value); }
        }

        /// <summary>
        /// Every take item is fixed on layer 0 here, while the engine's take items keep the layer
        /// set for them.
        /// </summary>
        public int Layer { get; } = 0;

        public bool GetPublishedObjectByName(string objectName, out xpPublishedObject publishedObject)
        {
            Scene.Objects.TryGetValue(objectName, out SceneObject found);
            publishedObject = found;
            return found != null;
        }

        public void Cue()
        {
            State = OnlineState.osCued;
            Engine.Print("take item {0} \"{1}\" cued", ID, name);
        }

        public void SetFocus() { }

        public void Execute()
        {
            var layers = outputs[frameBufferIndex].Layers;
            lock (layers)
            {
                layers[Layer] = Scene;
            }
            State = OnlineState.osOnline;
            Engine.Print("take item {0} \"{1}\" online on output {2}", ID, name, frameBufferIndex);
        }

        public void SetOffline()
        {
            var layers = outputs[frameBufferIndex].Layers;
            lock (layers)
            {
                if (layers.TryGetValue(Layer, out Scene shown) && shown == Scene)
                {
                    layers.Remove(Layer);
                }
            }
            State = OnlineState.osNone;
            Engine.Print("take item {0} \"{1}\" offline", ID, name);
        }
    }

    public class TakeItemGroup : xpTakeItemGroup
    {
        internal readonly List<TakeItem> Items = new List<TakeItem>();
        private readonly object sync;
        private TakeItemGroupMode mode;
        private TakeItemGroupEffect effect;
        private ItemTiming itemTiming;
        private int duration;
        private int seconds;
        private int frameBufferIndex;

        public TakeItemGroup(int id, string name, object sync)
        {
            ID = id;
            Name = name;
            this.sync = sync;
        }

        public int ID { get; }

        public string Name { get; }

        public bool IsOnline { get; private set; }

        public int ItemCount
        {
            get { lock (sync) return Items.Count; }
        }

        public bool GetFirstTakeItem(out xpBaseTakeItem takeItem)
        {
            lock (sync)
            {
                takeItem = Items.FirstOrDefault();
            }
            return takeItem != null;
        }

        public bool GetNextTakeItem(xpBaseTakeItem current, out xpBaseTakeItem takeItem)
        {
            lock (sync)
            {
                int index = Items.IndexOf(current as TakeItem);
                takeItem = index >= 0 && index + 1 < Items.Count ? Items[index + 1] : null;
            }
            return takeItem != null;
        }

        public TakeItemGroupMode Mode
        {
            get { return mode; }
            set { mode = Set(nameof(Mode), value); }
        }

        public TakeItemGroupEffect Effect
        {
            get { return effect; }
            set { effect = Set(nameof(Effect), value); }
        }

        public ItemTiming ItemTiming
        {
            get { return itemTiming; }
            set { itemTiming = Set(nameof(ItemTiming), value); }
        }

        public int Duration
        {
            get { return duration; }
            set { duration = Set(nameof(Duration), value); }
        }

        public int Seconds
        {
            get { return seconds; }
            set { seconds = Set(nameof(Seconds), value); }
        }

        public int FrameBufferIndex
        {
            get { return frameBufferIndex; }
            set { frameBufferIndex = Set(nameof(FrameBufferIndex), value); }
        }

        public void Execute()
        {
            // Only the flag changes: no member's scene is put on an output, unlike the engine,
            // which takes the group's items to air.
            IsOnline = true;
            Engine.Print("group {0} \"{1}\" online", ID, Name);
        }

        public void SetOffline()
        {
            IsOnline = false;
            Engine.Print("group {0} \"{1}\" offline", ID, Name);
        }

        private T Set<T>(string property, T value)
        {
            Engine.Print("group {0} \"{1}\" {2} {3}", ID, Name, property, value);
            return value;
        }
    }
}
