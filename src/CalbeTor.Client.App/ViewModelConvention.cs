/*
 * A StructureMap scanning convention: ScanTypes narrows the scanned types to concrete classes that
 * can be cast to IViewModel and have constructors.
 */
using CalbeTor.Client.App.Domain;
using StructureMap;
using StructureMap.Graph;
using StructureMap.Graph.Scanning;
using StructureMap.TypeRules;
using System.Linq;

namespace CalbeTor.Client.App
{
    public class ViewModelConvention : IRegistrationConvention
    {
        public void ScanTypes(StructureMap.Graph.Scanning.TypeSet types, Registry registry)
        {
            var typesToPass = types.FindTypes(TypeClassification.Concretes).Where(t => t.CanBeCastTo<IViewModel>() && t.HasConstructors()).ToList();
        }
    }
}
