// Stand-in for the host renderer's scene database: one in-memory store of nodes by name, written through transactions.
using System;
using System.Collections.Generic;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Common.Interfaces.Raytrace.Data;
using Daldarix.Raytrace.RendererApi.Mapper.Nodes;

namespace Daldarix.Raytrace.RendererApi.Mapper.Nodes
{
    public class SceneStore
    {
        private readonly Dictionary<string, AttributeSet> nodes = new Dictionary<string, AttributeSet>();
        private readonly Dictionary<string, InstanceTransform> transforms = new Dictionary<string, InstanceTransform>();

        // Goes up by one with every commit that changed something.
        public int Version { get; private set; }

        public IEnumerable<string> Names
        {
            get
            {
                lock (this)
                {
                    return new List<string>(nodes.Keys);
                }
            }
        }

        // The bytes an upload of the store sends: node and attribute names as UTF-16 text, 8 bytes
        // a value, and image pixels at their length.
        public long Size
        {
            get
            {
                lock (this)
                {
                    long size = 0;
                    foreach (var node in nodes)
                    {
                        size += 2 * node.Key.Length + ((node.Value as Image)?.Pixels?.Length ?? 0);
                        foreach (var attribute in node.Value.Attributes)
                        {
                            size += 2 * attribute.Key.Length + 8;
                        }
                    }
                    return size;
                }
            }
        }

        public AttributeSet Get(string name)
        {
            lock (this)
            {
                AttributeSet node;
                return nodes.TryGetValue(name, out node) ? node : null;
            }
        }

        public T Get<T>(string name) where T : AttributeSet
        {
            return Get(name) as T;
        }

        public InstanceTransform GetInstanceTransform(string instanceName)
        {
            lock (this)
            {
                InstanceTransform transform;
                return transforms.TryGetValue(instanceName, out transform) ? transform : null;
            }
        }

        internal void Apply(List<Action<SceneStore>> operations)
        {
            lock (this)
            {
                foreach (var operation in operations)
                {
                    operation(this);
                }
                Version++;
            }
        }

        internal void Declare(string name, AttributeSet node)
        {
            nodes[name] = node;
        }

        // The modified node takes the new node's own fields; attributes it does not name are kept.
        internal void Modify(string name, AttributeSet node)
        {
            AttributeSet existing;
            if (nodes.TryGetValue(name, out existing))
            {
                foreach (var attribute in existing.Attributes)
                {
                    if (!node.Attributes.ContainsKey(attribute.Key))
                    {
                        node.Attributes[attribute.Key] = attribute.Value;
                    }
                }
            }
            nodes[name] = node;
        }

        internal void ModifyAttributes(string name, AttributeSet attributes)
        {
            AttributeSet existing;
            if (!nodes.TryGetValue(name, out existing))
            {
                nodes[name] = attributes;
                return;
            }
            var node = existing.Clone();
            foreach (var attribute in attributes.Attributes)
            {
                node.Attributes[attribute.Key] = attribute.Value;
            }
            nodes[name] = node;
        }

        internal void DeleteAttribute(string name, string attributeName)
        {
            AttributeSet existing;
            if (nodes.TryGetValue(name, out existing))
            {
                var node = existing.Clone();
                node.Attributes.Remove(attributeName);
                nodes[name] = node;
            }
        }

        internal void Delete(string name)
        {
            nodes.Remove(name);
            transforms.Remove(name);
        }

        internal void SetInstanceTransform(string instanceName, InstanceTransform transform)
        {
            transforms[instanceName] = transform;
        }

        // A group attaches each element once: inserting one it already holds changes nothing.
        internal void GroupInstanceInsert(string groupName, string instanceName)
        {
            var group = (Group)nodes[groupName].Clone();
            if (group.Attached.Contains(instanceName))
            {
                return;
            }
            group.Attached.Add(instanceName);
            nodes[groupName] = group;
        }

        internal void GroupInstanceDelete(string groupName, string instanceName)
        {
            var group = (Group)nodes[groupName].Clone();
            group.Attached.Remove(instanceName);
            nodes[groupName] = group;
        }
    }
}

namespace Daldarix.Raytrace.RendererApi.Mapper.Render
{
    // Operations are collected and land in the store on Commit; disposing commits what is pending.
    public class SceneTransaction : ITransactionApi
    {
        private readonly SceneStore store;
        private readonly List<Action<SceneStore>> pending = new List<Action<SceneStore>>();
        private bool disposed;

        public SceneTransaction(SceneStore store)
        {
            this.store = store;
        }

        public event EventHandler Completed;

        public void DeclareOptions(string name, Options options)
        {
            Declare(name, options);
        }

        public void ModifyOptions(string name, Options options)
        {
            Modify(name, options);
        }

        public void ModifyAttributes(string name, AttributeSet attributes)
        {
            var copy = attributes.Clone();
            pending.Add(s => s.ModifyAttributes(name, copy));
        }

        public void DeclareGroup(string name, Group group)
        {
            Declare(name, group);
        }

        public void ModifyGroup(string name, Group group)
        {
            Modify(name, group);
        }

        public void GroupInstanceInsert(string groupName, string instanceName)
        {
            pending.Add(s => s.GroupInstanceInsert(groupName, instanceName));
        }

        public void GroupInstanceDelete(string groupName, string instanceName)
        {
            pending.Add(s => s.GroupInstanceDelete(groupName, instanceName));
        }

        public void DeclareScene(string name, Scene scene)
        {
            Declare(name, scene);
        }

        public void ModifyScene(string name, Scene scene)
        {
            Modify(name, scene);
        }

        public void DeclareInstance(string name, Instance instance)
        {
            Declare(name, instance);
        }

        public void ModifyInstance(string name, Instance instance)
        {
            Modify(name, instance);
        }

        public void SetInstanceTransform(string instanceName, InstanceTransform transform)
        {
            var copy = new InstanceTransform { Transform = transform.Transform };
            pending.Add(s => s.SetInstanceTransform(instanceName, copy));
        }

        public void DeclareCamera(string name, Camera camera)
        {
            Declare(name, camera);
        }

        public void DeclareTriangleMesh(string name, TriangleMesh mesh)
        {
            Declare(name, mesh);
        }

        public void DeclareImage(string name, Image image)
        {
            Declare(name, image);
        }

        public void DeclareTexture(string name, Texture texture)
        {
            Declare(name, texture);
        }

        public void DeclareShader(string name, Function shader)
        {
            Declare(name, shader);
        }

        public void ModifyShader(string name, Function shader)
        {
            Modify(name, shader);
        }

        public void DeclareShaderGraph(string name, ShaderGraph shaderGraph)
        {
            Declare(name, shaderGraph);
        }

        public void DeclareLight(string name, Light light)
        {
            Declare(name, light);
        }

        public void CreateLightProfile(string profileName, string shaderName, string fileName)
        {
            var profile = new AttributeSet();
            profile.AssignAttribute("shader", shaderName);
            profile.AssignAttribute("filename", fileName);
            Declare(profileName, profile);
        }

        public void Delete(string name)
        {
            pending.Add(s => s.Delete(name));
        }

        public void DeleteAttribute(string name, string attributeName)
        {
            pending.Add(s => s.DeleteAttribute(name, attributeName));
        }

        public void Commit()
        {
            if (pending.Count == 0)
            {
                return;
            }
            store.Apply(pending);
            pending.Clear();
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            Commit();
            Completed?.Invoke(this, EventArgs.Empty);
        }

        private void Declare(string name, AttributeSet node)
        {
            var copy = node.Clone();
            pending.Add(s => s.Declare(name, copy));
        }

        private void Modify(string name, AttributeSet node)
        {
            var copy = node.Clone();
            pending.Add(s => s.Modify(name, copy));
        }
    }
}
