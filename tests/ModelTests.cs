/*
 * Checks the audit model layer against the chain in TestWorkbook.Create, where C1 = B1+1, B1 =
 * A1*2 and D1 sums A1:A2, with C1 active. The tests cover opening an AuditModel, a Cell's
 * precedents, moving with SetCell and SelectExcelCell and the events each raises, and how
 * AuditQueue drops items when full. Each test builds its own workbook, so no state passes between
 * tests. The two queue tests depend on timing: Thread.Sleep gaps set against the queue's second
 * constructor argument.
 */
using System.Linq;
using System.Threading;
using Talrotro.OfficeTools.Audit.Model;
using Talrotro.Util;
using Xunit;

namespace Talrotro.OfficeTools.Audit.Tests
{
    public class ModelTests
    {
        [Fact]
        public void AuditModel_opened_on_a_cell_gives_its_tokens_and_value()
        {
            var model = new AuditModel(TestWorkbook.Excel(TestWorkbook.Create()), "C1");

            // Appending "*" to tokens that point to a cell lets one sequence assertion check each
            // token's text and its flag together, as in "B1*".
            var tokens = model.CurrentCell.Tokens.Select(t => t.TokenText + (t.PointsToCell ? "*" : ""));

            Assert.Equal(new[] { "=", "B1*", "+", "1" }, tokens);
            Assert.Equal("B1", model.CurrentCell.Tokens.Single(t => t.PointsToCell).ActiveCell.CellAddress);
            Assert.Equal("5", model.CurrentCell.ComputedValue);

            // C1 = B1+1, B1 = A1*2, A1 = C1: a circle of references opens and can be walked round.
            var circular = TestWorkbook.Create();
            // Setting A1 to "=C1" with stored value "5" closes the loop C1 → B1 → A1 → C1.
            circular.SetCell("A1", "=C1", "5");
            // Single throws unless a cell's formula holds exactly one cell reference, so this
            // helper only suits the one-reference chain built here.
            Cell Next(Cell cell) => cell.Tokens.Single(t => t.PointsToCell).ActiveCell;
            var c1 = new AuditModel(TestWorkbook.Excel(circular), "C1").CurrentCell;
            // Three hops from C1 reach C1 again, so the model can be built over a cycle and its
            // cells can still be followed.
            Assert.Equal("C1", Next(Next(Next(c1))).CellAddress);
        }

        [Fact]
        public void Cell_precedents_are_those_of_its_own_formula()
        {
            var workbook = TestWorkbook.Create();

            var cell = new Cell(TestWorkbook.Excel(workbook), "D1");

            // D1's precedent is the range A1:A2 as one entry, not two cells; the expected text
            // comes from the Address type's own ToString so the formats match.
            Assert.Equal(new[] { workbook.Address("A1:A2").ToString() }, cell.Precedents.Select(p => p.CellAddress));
        }

        [Fact]
        public void AuditModel_after_SetCell_answers_for_the_new_cell()
        {
            var workbook = TestWorkbook.Create();
            var model = new AuditModel(TestWorkbook.Excel(workbook), "C1");
            Assert.Equal(new[] { workbook.Address("B1").ToString() }, model.Precedents.Select(p => p.CellAddress));
            Cell changed = null;
            model.CellChanged += (s, e) => changed = e.Cell;

            // SetCell answers true for a valid address and raises CellChanged carrying the new
            // cell; the precedents then switch from B1 to A1.
            Assert.True(model.SetCell("B1"));

            Assert.Equal("B1", changed.CellAddress);
            Assert.Equal(new[] { workbook.Address("A1").ToString() }, model.Precedents.Select(p => p.CellAddress));
        }

        [Fact]
        public void AuditModel_SelectExcelCell_moves_Excel_only_to_an_address()
        {
            var workbook = TestWorkbook.Create();
            var excel = TestWorkbook.Excel(workbook);
            var model = new AuditModel(excel, "C1");
            Cell changed = null;
            model.ExcelCellChanged += (s, e) => changed = e.Cell;

            // Text that is no address is refused: the result is false, Excel's active address
            // stays at C1, and ExcelCellChanged is not raised.
            Assert.False(model.SelectExcelCell("no address"));
            Assert.Equal(workbook.Address("C1"), excel.ActiveAddress);
            Assert.Null(changed);

            Assert.True(model.SelectExcelCell("B1"));
            Assert.Equal(workbook.Address("B1"), excel.ActiveAddress);
            // The event's cell carries B1's computed value, "4".
            Assert.Equal("4", changed.ComputedValue);
        }

        [Fact]
        public void AuditQueue_when_full_drops_the_oldest_item_on_a_slow_arrival()
        {
            // Capacity 2; the two queue tests differ only in the second argument and in the 200 ms
            // sleeps, which their names treat as slow and burst arrival. Here "c" arrives while
            // the queue holds a and b, and the oldest item, "a", goes.
            var queue = new AuditQueue<string>(2, 50);
            foreach (var item in new[] { "a", "b", "c" })
            {
                Thread.Sleep(200);
                queue.Enqueue(item);
            }

            Assert.Equal(new[] { "b", "c" }, new[] { queue.Dequeue(), queue.Dequeue() });
        }

        [Fact]
        public void AuditQueue_when_full_drops_the_burst_items_on_a_burst_arrival()
        {
            var queue = new AuditQueue<string>(2, 10000);
            queue.Enqueue("a");
            queue.Enqueue("b");
            queue.Enqueue("c");

            // Three back-to-back enqueues leave only "c"; a and b are dropped, and a Dequeue on
            // the empty queue returns null.
            Assert.Equal("c", queue.Dequeue());
            Assert.Null(queue.Dequeue());
        }
    }
}
