echo Host %1 >> started.txt
