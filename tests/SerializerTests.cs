/*
 * Round-trips a Record through Serializer and checks the byte count as well as the fields. Record
 * nests Item values in two arrays: Items takes its length from the field N, through
 * ArraySize("N"), and Pair has a fixed length of 2. Deserialize must rebuild both arrays and
 * refuse data that ends one byte early.
 */
using System;
using System.Linq;
using CutterProtocol2.Serialization;
using Xunit;

namespace CutterProtocol2.Tests
{
	public class Item : DataClass
	{
		public CByte A;
		public CShort B;
	}

	public class Record : DataClass
	{
		public CInt N;
		public CDouble D;
		public CStringASCII S;
		[ArraySize("N")]
		public CArray<Item> Items;
		[ArraySize(2)]
		public CArray<Item> Pair;
	}

	public class SerializerTests
	{
		private static Item NewItem(byte a, short b)
		{
			Item i = new Item();
			i.A = a;
			i.B = b;
			return i;
		}

		[Fact]
		public void RoundTripsNestedArrays()
		{
			Record r = new Record();
			// N must equal the number of Items, because Items' length is taken from N when the
			// record is read back.
			r.N = 3;
			r.D = 2.5;
			r.S = "blade";
			r.Items = new Item[] { NewItem(1, -2), NewItem(3, 400), NewItem(5, 6) };
			r.Pair = new Item[] { NewItem(7, 8), NewItem(9, 10) };

			byte[] bytes = Serializer.Serialize(r);
			// 4 bytes for N, 8 for D, 6 for the five-letter string, then 3 bytes (one CByte and
			// one CShort) for each of the 3 Items and 2 Pair entries: 39 in all.
			Assert.Equal(4 + 8 + 6 + 3 * 3 + 2 * 3, bytes.Length);

			Record back = (Record)Serializer.Deserialize(typeof(Record), bytes);
			Assert.Equal(3, (int)back.N);
			Assert.Equal(2.5, (double)back.D);
			Assert.Equal("blade", (string)back.S);
			Assert.Equal(3, ((Item[])back.Items).Length);
			Assert.Equal(400, (int)back.Items[1].B);
			Assert.Equal(5, (int)back.Items[2].A);
			Assert.Equal(9, (int)back.Pair[1].A);
			Assert.Equal(10, (int)back.Pair[1].B);

			// Data cut short in the last field is refused, not read into a partial object.
			Assert.Throws<ArgumentException>(() => Serializer.Deserialize(typeof(Record), bytes.Take(bytes.Length - 1).ToArray()));
		}
	}
}
