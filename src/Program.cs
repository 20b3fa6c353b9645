/*
 * Runs as a helper process that scans a list of assemblies for types assignable to a VLF base type
 * named on the command line and writes what it finds to files. The static constructor hooks
 * AssemblyResolve before Main runs, so references to the VLF library are served from manifest
 * resources embedded in this executable. Main reads its arguments, loads each listed assembly it
 * can, records the paths that failed, writes matching types as pairs of lines, and on an exception
 * writes only its message to the error file.
 */
using System;

internal static class Program
{
    // Each embedded library is loaded once; later requests get the same copy, so plug-in types
    // and Program's own references share one set of VLF types.
    private static readonly System.Collections.Generic.Dictionary<string, System.Reflection.Assembly>
        loadedAssemblies = new System.Collections.Generic.Dictionary<string, System.Reflection.Assembly>();

    /// <summary>
    /// Acts only on names starting with "VLF,". A resource matches when its second dot-separated
    /// segment, lowercased, equals the requested name with commas, spaces, dots and equals signs
    /// turned into underscores; for example "VLF, Version=1.0" becomes "vlf__version_1_0". Returns
    /// null when nothing matches, so the runtime reports the load failure.
    /// </summary>
    private static System.Reflection.Assembly
        CurrentDomain_AssemblyResolve(object sender, System.ResolveEventArgs args)
    {
        System.Reflection.Assembly matchingAssembly = null;

        if (args.Name.StartsWith("VLF,"))
        {
            System.Reflection.Assembly thisAssembly =
                System.Reflection.Assembly.GetExecutingAssembly();

            string[] resources = thisAssembly.GetManifestResourceNames();
            for (int i = 0; i < resources.Length; i++)
            {
                string resource = resources[i];
                string[] resourceParts = resource.Split('.');

                if (resourceParts.Length > 1)
                {
                    string resourceName = resourceParts[1].Trim().ToLowerInvariant();

                    string generatedResourceName =
                        args.Name
                            .Replace(',', '_')
                            .Replace(' ', '_')
                            .Replace('.', '_')
                            .Replace('=', '_')
                            .Trim()
                            .ToLowerInvariant();

                    // Because of the short-circuit, TryGetValue runs only for a matching name; on
                    // a cache hit it sets matchingAssembly to the stored copy and the block is
                    // skipped.
                    if (resourceName == generatedResourceName
                        && !loadedAssemblies.TryGetValue(resource, out matchingAssembly))
                    {
                        using (System.IO.Stream manifestStream = thisAssembly.GetManifestResourceStream(resource))
                        {
                            // The whole resource is read in one call into a buffer sized from the
                            // stream's Length.
                            byte[] embeddedDll = new byte[manifestStream.Length];
                            manifestStream.Read(embeddedDll, 0, embeddedDll.Length);
                            matchingAssembly = System.Reflection.Assembly.Load(embeddedDll);
                            loadedAssemblies.Add(resource, matchingAssembly);
                        }
                    }
                }
            }
        }
        return matchingAssembly;
    }

    /// <summary>
    /// Runs before Main, so the handler is registered before Main's typeof references to VLF types
    /// need the library resolved.
    /// </summary>
    static Program()
    {
        System.AppDomain.CurrentDomain.AssemblyResolve +=
            new ResolveEventHandler(CurrentDomain_AssemblyResolve);
    }

    [System.STAThread()]
    private static void Main()
    {
        string path = System.IO.Path.GetDirectoryName(
            System.Windows.Forms.Application.ExecutablePath);

        string[] args = Environment.GetCommandLineArgs();

        // args[0] is the executable, followed by the kind, working directory, file name prefix and
        // four file names; with fewer than eight arguments nothing is done or written.
        if (args.Length >= 8)
        {
            System.Text.StringBuilder assemblyFailures = new System.Text.StringBuilder();

            int index = 1;
            string kind = args[index++];
            string workingDirectory = args[index++];
            // Each file name becomes prefix + "#" + name inside the working directory; for example
            // prefix "job" and name "result.txt" give "job#result.txt" there.
            string fileNamePrefix = args[index++] + "#";
            string assemblyPathsFileFullName = fileNamePrefix + args[index++];
            string resultFileFullName = fileNamePrefix + args[index++];
            string errorFileFullName = fileNamePrefix + args[index++];
            string assemblyFailuresFileFullName = fileNamePrefix + args[index++];

            assemblyPathsFileFullName = System.IO.Path.Combine(workingDirectory, assemblyPathsFileFullName);
            resultFileFullName = System.IO.Path.Combine(workingDirectory, resultFileFullName);
            errorFileFullName = System.IO.Path.Combine(workingDirectory, errorFileFullName);
            assemblyFailuresFileFullName = System.IO.Path.Combine(workingDirectory, assemblyFailuresFileFullName);

            try
            {
                Type loadType = null;
                // An unrecognised kind leaves loadType null, so no file is written, not even the
                // error file.
                switch (kind)
                {
                    case "FILTER": loadType = typeof(VLF.Filter); break;
                    case "COMMAND": loadType = typeof(VLF.InternalTypes.ICommandHandlerBase); break;
                    case "RELATIONSHIP": loadType = typeof(VLF.RelationshipHandler); break;
                }

                if (loadType != null)
                {
                    string[] assemblyPaths = System.IO.File.ReadAllLines(assemblyPathsFileFullName);

                    System.Collections.Generic.List<System.Reflection.Assembly> assemblies =
                        new System.Collections.Generic.List<System.Reflection.Assembly>();

                    for (int i = 0; i < assemblyPaths.Length; i++)
                    {
                        string relevantDll = assemblyPaths[i].Trim();
                        if (relevantDll.Length > 0)
                        {
                            // Relative paths are resolved against the executable's directory, not
                            // the working directory.
                            if (!System.IO.Path.IsPathRooted(relevantDll))
                                relevantDll = System.IO.Path.Combine(path, relevantDll);

                            try
                            {
                                System.Reflection.Assembly assembly =
                                    System.Reflection.Assembly.LoadFrom(
                                        relevantDll,
                                        System.Reflection.Assembly.GetExecutingAssembly().Evidence);

                                assemblies.Add(assembly);
                            }
                            catch
                            {
                                // Any load exception is swallowed; the resolved path is recorded,
                                // one per line, and scanning continues.
                                assemblyFailures.AppendLine(relevantDll);
                            }
                        }
                    }

                    System.Collections.Generic.List<Type> types = new System.Collections.Generic.List<Type>();
                    foreach (System.Reflection.Assembly containingAssembly in assemblies)
                    {
                        Type[] containedTypes = containingAssembly.GetTypes();
                        for (int i = 0; i < containedTypes.Length; i++)
                        {
                            Type type = containedTypes[i];
                            // IsAssignableFrom is also true for the base type itself and for
                            // interfaces or abstract types derived from it, so those are listed
                            // too.
                            if (loadType.IsAssignableFrom(type))
                                types.Add(type);
                        }
                    }

                    using (System.IO.StreamWriter resultFile =
                        new System.IO.StreamWriter(resultFileFullName, false))
                    {
                        foreach (Type type in types)
                        {
                            // Each match takes two lines: the full type name, then the file name
                            // of its assembly without the directory.
                            resultFile.WriteLine(type.FullName);
                            resultFile.WriteLine(System.IO.Path.GetFileName(type.Assembly.Location));
                        }
                    }

                    // Written even when no load failed, leaving an empty file.
                    System.IO.File.WriteAllText(assemblyFailuresFileFullName, assemblyFailures.ToString());
                }
            }
            catch (System.Exception e)
            {
                // Any exception here, such as a missing paths file or a GetTypes failure, ends the
                // run; files already written stay, and later ones are not created.
                System.IO.File.WriteAllText(errorFileFullName, e.Message);
            }
        }
    }
}
