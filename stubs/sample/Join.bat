echo Join %1 >> started.txt
