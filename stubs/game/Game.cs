// placeholder until helper writes the stand-in game
static class Game { static int Main() => 0; }
