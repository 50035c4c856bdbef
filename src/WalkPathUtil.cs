/*
 * Static helpers for flattening a vector onto the horizontal plane and for reaching an object's
 * Transform or a named member from an untyped reference; the object helpers return null rather
 * than throw on null, unknown or failing input.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Attrition
{
    internal static class WalkPathUtil
    {
        public static Vector3 Horizontal(Vector3 vector)
        {
            // Vector3 is a struct, so the caller's value is untouched; (3,5,4) becomes (3,0,4),
            // length 5.
            vector.y = 0f;
            return vector;
        }

        public static Transform TransformOf(object obj)
        {
            if (obj == null)
                return null;

            try
            {
                // Objects of any type other than these three fall through to null.
                var transform = obj as Transform;
                if (transform != null)
                    return transform;

                var component = obj as Component;
                if (component != null)
                    return component.transform;

                var gameObject = obj as GameObject;
                if (gameObject != null)
                    return gameObject.transform;
            }
            catch (MissingReferenceException) { }
            catch (NullReferenceException) { }

            return null;
        }

        public static object ReadMember(object obj, string name)
        {
            if (obj == null)
                return null;

            try
            {
                var type = obj.GetType();
                // Fields are tried before properties, so a field wins on a shared name; static
                // members are never found.
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                    return field.GetValue(obj);

                var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null)
                    return property.GetValue(obj, null);
            }
            catch (Exception) { }

            return null;
        }
    }
}
