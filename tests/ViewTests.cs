/*
 * Checks NewsList scrolling and selection through a subclass that reads its scroll offset, then
 * asserts the clamped offsets and how often the selection event fires.
 */
using System.Drawing;
using Xunit;

namespace OtcLauncher.Tests
{
    public class ViewTests
    {
        class Probe : NewsList
        {
            public int Scrolled { get { return Offset; } }
        }

        [Fact]
        public void NewsListScrollsWithinItsRowsAndReportsTheSelection()
        {
            var list = new Probe { Size = new Size(200, 100), RowHeight = 40 };
            for (int i = 0; i < 5; i++) list.Items.Add("row " + i);
            list.ScrollBy(-1);
            Assert.Equal(40, list.Scrolled);
            list.ScrollBy(-10);
            // Five 40-pixel rows make 200 pixels in a 100-pixel view, so the offset stops at 100.
            Assert.Equal(100, list.Scrolled);
            list.ScrollBy(10);
            Assert.Equal(0, list.Scrolled);

            int raised = 0;
            list.SelectedIndexChanged += delegate { raised++; };
            list.SelectedIndex = 3;
            list.SelectedIndex = 3;
            // Setting the same index a second time must not raise the event again.
            Assert.Equal(1, raised);
            Assert.Equal("row 3", list.SelectedItem);
            list.SelectedIndex = 9;
            Assert.Equal(2, raised);
            Assert.Null(list.SelectedItem);
        }
    }
}
