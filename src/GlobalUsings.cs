// The module's files order by a sorting string (dynamic LINQ) without importing its namespace.
global using System.Linq.Dynamic.Core;
