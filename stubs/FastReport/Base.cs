// Stand-in for FastReport: the base of every report object and the collections that hold them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace FastReport
{
    public class Base : IDisposable
    {
        Base parent;
        internal Action Detach;
        internal string TypeName;

        public Base() { TypeName = GetType().Name; }

        public string Name { get; set; } = "";

        /// <summary>Setting null takes the object out of its parent's collection.</summary>
        public Base Parent
        {
            get { return parent; }
            set { Detach?.Invoke(); Detach = null; parent = value; }
        }

        /// <summary>Every object below this one, at any depth.</summary>
        public IEnumerable<Base> AllObjects
        {
            get
            {
                foreach (var c in Children.ToList())
                {
                    yield return c;
                    foreach (var d in c.AllObjects) yield return d;
                }
            }
        }

        internal virtual IEnumerable<Base> Children { get { return Enumerable.Empty<Base>(); } }

        /// <summary>Puts a child read from a file into its collection; other kinds are passed over.</summary>
        internal virtual void AddChild(Base child) { }

        internal virtual void ReadXml(XmlElement e) { Name = e.GetAttribute("Name"); }

        internal virtual void WriteXml(XmlElement e) { e.SetAttribute("Name", Name); }

        public void Dispose() { Parent = null; }
    }

    public class ObjectCollection<T> : IEnumerable<T> where T : Base
    {
        readonly List<T> list = new List<T>();
        readonly Base owner;

        internal ObjectCollection(Base owner) { this.owner = owner; }

        public int Count { get { return list.Count; } }

        public T this[int index] { get { return list[index]; } }

        public void Add(T item)
        {
            item.Parent = owner;
            item.Detach = () => list.Remove(item);
            list.Add(item);
        }

        public void Clear()
        {
            foreach (var item in list.ToList()) item.Parent = null;
        }

        public IEnumerator<T> GetEnumerator() { return list.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return list.GetEnumerator(); }
    }
}
