using Companion.Launcher.Windows;
using SnesRecomp.MysticQuestCompanion;

// Opens the shared launcher window on the game module's adapter, for the game folder FFMQ_GAME_DIR
// names, or else the one the adapter finds. With --smoke-test DIR it renders every page to an image
// in DIR instead and prints one JSON line; any failure exits 1.
var folder = Environment.GetEnvironmentVariable("FFMQ_GAME_DIR");
return CompanionApplication.Run(new GameAdapter(null, string.IsNullOrWhiteSpace(folder) ? null : folder), args);
