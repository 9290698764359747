/*
 * Component insertion that moves several components, keeping their earlier positions alongside
 * their ids.
 */
using System.Collections.Generic;
using Ixrovik.Operations;

namespace Ixrovik.Operations
{
    public class MoveComponentsOperation : ComponentInsertOperation
    {
        public List<string> PreviousComponentPositions { get; set; }

        public List<string> ComponentIds { get; set; }

    }

}
