// Stand-in for Unity's swap of a GameObject's Transform for a RectTransform (what 005's UI
// needs): adding a RectTransform replaces the Transform, keeping its place in the hierarchy and
// its local position, rotation and scale.
using System;

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        internal Transform ReplaceTransform(Type type)
        {
            if (type.IsInstanceOfType(m_transform)) return m_transform;
            Transform old = m_transform;
            var t = (Transform)CreateLike(type);
            t.m_gameObject = this;
            t.localPosition = old.localPosition;
            t.localRotation = old.localRotation;
            t.localScale = old.localScale;
            t.m_parent = old.m_parent;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = t;
            foreach (Transform child in old.m_children)
            {
                child.m_parent = t;
                t.m_children.Add(child);
            }
            old.m_children.Clear();
            m_components[m_components.IndexOf(old)] = t;
            m_transform = t;
            return t;
        }
    }
}
