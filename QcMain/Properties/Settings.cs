namespace QcMain.Properties {

    // The program's settings classes share one user.config: their saves (some run on a background task) take
    // turns, so that two writers never truncate the file together.
    internal sealed partial class Settings {

        public override void Save() {
            // Locking the base-class Type object gives every settings class in the process one
            // shared lock.
            lock (typeof(global::System.Configuration.ApplicationSettingsBase)) {
                base.Save();
            }
        }
    }
}
