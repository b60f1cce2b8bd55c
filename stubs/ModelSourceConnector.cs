// Stand-in for the model-source connector (LemonTree.ModelSourceConnector): which kinds of model
// source may be read and written, and whether a path is one of them.
using System;
using LemonTree.ModelSourceConnector.Contract;
using LieberLieber.UniqueMint.Adapter.ReadEaDB;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LemonTree.ModelSourceConnector.Contract
{
    /// <summary>
    /// Kinds of model source.
    /// </summary>
    [Flags]
    public enum ModelSources
    {
        File = 1,
        Folder = 2,
        StarUml = 4,
        Database = 8
    }

    /// <summary>
    /// The kinds of model source that may be read and written.
    /// </summary>
    public interface IAllowedModelSourceResolver
    {
        ModelSources AllowedModelSourcesRead { get; }

        ModelSources AllowedModelSourcesWrite { get; }

        /// <summary>
        /// Replaces the kinds that may be written.
        /// </summary>
        void OverrideBaselineAllowedModelSourcesWrite(ModelSources modelSources);
    }
}

namespace LemonTree.ModelSourceConnector
{
    internal class AllowedModelSourceResolver : IAllowedModelSourceResolver
    {
        public ModelSources AllowedModelSourcesRead { get; } = ModelSources.File | ModelSources.Database;

        public ModelSources AllowedModelSourcesWrite { get; private set; } = ModelSources.File | ModelSources.Database;

        public void OverrideBaselineAllowedModelSourcesWrite(ModelSources modelSources)
        {
            AllowedModelSourcesWrite = modelSources;
        }
    }

    public static class ModelSourceConnectorServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the one IAllowedModelSourceResolver.
        /// </summary>
        public static IServiceCollection AddModelSourceConnectorServices(this IServiceCollection services)
        {
            return services.AddSingleton<IAllowedModelSourceResolver, AllowedModelSourceResolver>();
        }
    }

    /// <summary>
    /// Tells whether a path is a model source that may be used.
    /// </summary>
    public class ModelSourceFactory
    {
        private readonly IAllowedModelSourceResolver mResolver;

        /// <param name="loggerFactory">Accepted and ignored.</param>
        public ModelSourceFactory(IAllowedModelSourceResolver resolver, ILoggerFactory loggerFactory)
        {
            mResolver = resolver;
        }

        /// <summary>
        /// True when path is a model source of a kind that may be read (readOnly) or written.
        /// </summary>
        public bool IsModelSourceAllowed(string path, bool readOnly = false)
        {
            ConnectionInfo connectionInfo;
            try
            {
                connectionInfo = EaDbConnectionProvider.ResolveConnectionString(path);
            }
            catch (ArgumentException)
            {
                return false;
            }

            ModelSources kind = connectionInfo.IsFile && !connectionInfo.IsShortcut ? ModelSources.File : ModelSources.Database;
            return (readOnly ? mResolver.AllowedModelSourcesRead : mResolver.AllowedModelSourcesWrite).HasFlag(kind);
        }
    }
}
