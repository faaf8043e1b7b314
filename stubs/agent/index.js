// Stand-in for the IXTELIO Agent entry script: the launcher only checks that it exists;
// the node.exe stand-in beside Launcher.exe does the agent's work.
