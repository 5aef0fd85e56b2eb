: Stand-in for the GitHub Backup Manager engine manager console, which the launcher runs with --manager.
echo GitHub Backup Manager manager console started.
