namespace UnityEngine { public struct Placeholder {} }
