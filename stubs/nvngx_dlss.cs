// Stand-in for NVIDIA's nvngx_dlss.dll on the stand-in mirror: an empty library that carries a
// file version, so the launcher can read which DLSS it has.
[assembly: System.Reflection.AssemblyFileVersion("310.2.1.0")]
