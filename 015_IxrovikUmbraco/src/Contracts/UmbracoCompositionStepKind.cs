/*
 * Three composition step kinds: take, put and move, with Take as the default.
 */
namespace Ixrovik.Umbraco.Contracts;

internal enum UmbracoCompositionStepKind
{
    Take,
    Put,
    Move,
}
