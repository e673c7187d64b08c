#!/bin/sh
# Stands in for the game's executable, FinalFantasyMysticQuestSNESRecomp.exe: the SNES recomp port is a
# host program that is not rebuilt here. A test copies this file into a game folder it makes, under that
# name (or as "FFMQ Playtest.cmd", the package's playtest command), and the launcher starts it as it would
# start the game. It writes the path it was started as, its working folder and then each argument, one a
# line, to launch-record.txt in its working folder, and exits.
{
    printf '%s\n' "$0" "$(pwd)"
    for argument in "$@"; do printf '%s\n' "$argument"; done
} > launch-record.txt
