/*
 * Checks the view-model layer over the TestWorkbook chain: a CellViewModel's value, formula,
 * tokens and precedents, the dependency graph built from it, CellVertex equality, and how far a
 * dependents tree opens for a given depth. xUnit makes a new class instance for each test, so each
 * test gets a fresh workbook and Excel component from the field and constructor.
 */
using System.Collections.Generic;
using System.Linq;
using Talrotro.OfficeTools.Audit.Graph;
using Talrotro.OfficeTools.Audit.ViewModels;
using Talrotro.OfficeTools.Infrastructure.Office.Contracts;
using Talrotro.OfficeTools.Infrastructure.Office.Types;
using Xunit;

namespace Talrotro.OfficeTools.Audit.Tests
{
    public class ViewModelTests
    {
        private readonly Workbook _workbook = TestWorkbook.Create();
        private readonly IExcelComponent _excel;

        public ViewModelTests()
        {
            // The field initializer has already run, so _excel wraps the same _workbook the
            // helpers read addresses from.
            _excel = TestWorkbook.Excel(_workbook);
        }

        private CellViewModel CellViewModel(string reference)
        {
            // The second address is always C1; the precedents at any nesting level report it as
            // their StartAddress.
            return new CellViewModel(_excel, _workbook.Address(reference), _workbook.Address("C1"));
        }

        [Fact]
        public void CellViewModel_gives_value_formula_tokens_and_precedents()
        {
            var cell = CellViewModel("C1");

            Assert.Equal("5", cell.ComputedValue);
            Assert.Equal("=B1+1", cell.Formula);
            // "*" marks tokens that point to a cell, so text and flag are checked in one sequence.
            Assert.Equal(new[] { "=", "B1*", "+", "1" }, cell.Tokens.Select(t => t.TokenModel.TokenText + (t.TokenModel.PointsToCell ? "*" : "")));
            var precedent = Assert.Single(cell.Precedents);
            Assert.Equal("B1", precedent.Name);
            Assert.Equal("4", precedent.ComputedValue);
            Assert.Equal(_workbook.Address("C1"), precedent.StartAddress);
            Assert.Equal(_workbook.Address("C1"), precedent.Precedents.Single().StartAddress);
        }

        [Fact]
        public void TheCellGraph_of_a_chain_holds_each_cell_with_edges_from_precedent_to_cell()
        {
            var graph = CellViewModel("C1").TheCellGraph;

            // Vertices run from C1 back to A1 and carry the computed values. Edges run from
            // precedent to dependent, so B1>C1 means C1 uses B1.
            Assert.Equal(new[] { "C1=5", "B1=4", "A1=2" }, graph.Vertices.Select(v => v.Name + "=" + v.Content));
            Assert.Equal(new[] { "B1>C1", "A1>B1" }, graph.Edges.Select(e => e.Source.Name + ">" + e.Target.Name));
            // Each of the two edges needs its own ID.
            Assert.Equal(2, graph.Edges.Select(e => e.ID).Distinct().Count());
        }

        [Fact]
        public void CellVertex_equals_a_vertex_with_the_same_name_formula_and_content()
        {
            var vertex = CellVertex.GetInstance("A1", "=B1", "3");

            // Separate GetInstance calls with the same name, formula and content are equal and
            // hash alike, so collections treat them as one vertex.
            Assert.Equal(vertex, CellVertex.GetInstance("A1", "=B1", "3"));
            Assert.Equal(vertex.GetHashCode(), CellVertex.GetInstance("A1", "=B1", "3").GetHashCode());
            // A change in content alone, or in formula alone, breaks equality.
            Assert.NotEqual(vertex, CellVertex.GetInstance("A1", "=B1", "4"));
            Assert.NotEqual(vertex, CellVertex.GetInstance("A1", "=B2", "3"));
        }

        [Fact]
        public void Dependents_tree_at_depth_two_opens_the_top_node_and_loads_its_children()
        {
            // Mono cannot run the dispatcher call that fetches dependents, so they are set here.
            var a1 = CellViewModel("A1");
            var b1 = CellViewModel("B1");
            var d1 = CellViewModel("D1");
            a1.Dependents = new List<CellViewModel> { b1, d1 };
            b1.Dependents = new List<CellViewModel> { CellViewModel("C1") };
            d1.Dependents = new List<CellViewModel>();
            // The top node gets null as its second argument.
            var top = new DependentCellViewModel(a1, null);

            // Depth 2 opens the top node only; its children are loaded but stay closed, and indent
            // levels count from 1.
            new CellDependentsViewModel(top).Depth = 2;

            Assert.True(top.IsExpanded);
            Assert.Equal(2, top.DependentsCount);
            Assert.Equal(1, top.IndentLevel);
            var children = top.Dependents.Cast<DependentCellViewModel>().ToList();
            Assert.Equal(new[] { "B1", "D1" }, children.Select(c => c.Name));
            Assert.All(children, c => Assert.False(c.IsExpanded));
            Assert.Equal(2, children[0].IndentLevel);
            var grandchild = (DependentCellViewModel)Assert.Single(children[0].Dependents);
            Assert.Equal("C1", grandchild.Name);
            Assert.False(grandchild.IsExpanded);
            // C1 sits one level below depth two and reports a dummy dependent. Its own Dependents
            // were never set.
            Assert.True(grandchild.HasDummyDependent);
            Assert.Equal(3, grandchild.IndentLevel);
        }
    }
}
