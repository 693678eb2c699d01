// Stand-in for Unity: placeholder until the stand-in lands.
namespace UnityEngine { }
