// The add-in's files call Excel-DNA's ExcelDnaUtil and ExcelAsyncUtil by their short names, most
// of them without a using of their namespace: the namespace is imported for the whole project.
global using ExcelDna.Integration;
