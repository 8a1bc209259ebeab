echo Play %1 >> started.txt
