namespace DriftSnipInstaller {
    // Welcome comes first: the form starts without setting its stage.
    enum InstallStage {
        Welcome,
        Installing,
        Complete,
        Error
    }
}
