using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using PelveRio.DataBuild.Models;

namespace PelveRio.DataBuild.Core
{
    /// <summary>Tipo de operação do DataBuildExternalEventHandler.</summary>
    public enum DataBuildRequestType
    {
        None, CreateProjectParameter, CreateProjectParametersBatch, UpdateParameterBindings,
        AssignCategoriesToParameters, DeleteProjectParameter, ApplySharedParameterFile
    }

    /// <summary>Requisição de operação a ser executada pelo ExternalEvent do DataBuild.</summary>
    public class DataBuildRequest
    {
        /// <summary>Tipo de operação a executar.</summary>
        public DataBuildRequestType Type { get; set; }

        /// <summary>Parâmetro único a criar (para CreateProjectParameter single).</summary>
        public ParameterEntry ParameterToCreate { get; set; }

        /// <summary>Lista de parâmetros a criar em batch (para CreateProjectParametersBatch).</summary>
        public List<ParameterEntry> ParametersToCreate { get; set; } = new();

        /// <summary>Lista de parâmetros a atualizar bindings.</summary>
        public List<ParameterEntry> ParametersToUpdate { get; set; } = new();

        /// <summary>Lista de parâmetros a deletar.</summary>
        public List<ParameterEntry> ParametersToDelete { get; set; } = new();

        /// <summary>Lista de parâmetros a atribuir categorias (grid selection).</summary>
        public List<ParameterEntry> ParametersToAssign { get; set; } = new();

        /// <summary>IDs das categorias alvo a atribuir (ou a vincular ao criar).</summary>
        public List<ElementId> TargetCategoryIds { get; set; } = new();

        /// <summary>Lista de parâmetros compartilhados a aplicar.</summary>
        public List<SharedParamEntry> SharedParamsToAdd { get; set; } = new();

        /// <summary>Caminho do arquivo de parâmetros compartilhados a usar.</summary>
        public string SharedParamFilePath { get; set; }

        /// <summary>Callback de progresso.</summary>
        public Action<int, string> ReportProgress { get; set; }

        /// <summary>Callback de término.</summary>
        public Action<bool, string> OperationFinished { get; set; }

        /// <summary>Callback para exibir MessageBox da UI.</summary>
        public Action<string, string> ShowMessage { get; set; }

        /// <summary>Callback LOCAL — chamado uma única vez pelo handler após a operação.</summary>
        public Action<bool, string> LocalFinishedCallback { get; set; }
    }
}
