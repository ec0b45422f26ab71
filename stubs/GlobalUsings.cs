// Stand-in project: the namespaces every stand-in file uses.
global using Microsoft.Extensions.DependencyInjection;
