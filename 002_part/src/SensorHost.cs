// Placeholder start, replaced by the real Main.
static class SensorHost { static int Main(string[] args) { return 2; } }
