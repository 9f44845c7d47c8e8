// Reads examples/people.sellanex (named from the program's folder, as Cache.GetFile does),
// makes Ann a year older, saves the file and shows the records in the window.
f = \"..\..\..\..\..\examples\people.sellanex"
p = f.Data.GetMatch("name", "Ann")
p.age = p.age + 1
f.Save()
Window("Data", "<label left=12 top=12>" + f.Data.ToString() + "</label>")
