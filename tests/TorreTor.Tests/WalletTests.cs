/*
 * Checks the crystal wallet against its stored file: a refused overdraft, a debit that survives a
 * reload, a resent receipt written as text with its resend count saved, and a damaged wallet file
 * that a later credit leaves as it is.
 */
using System.IO;
using TorreTor.Economy;
using Xunit;

namespace TorreTor.Tests
{
    public class WalletTests : DataFolderTest
    {
        [Fact]
        public void DebitPastBalanceIsRefused_AndReceiptIsWritten()
        {
            var wallet = new CrystalWallet();
            wallet.LoadForUser("Builder");
            Assert.Equal(7500, wallet.Balance);
            // One crystal more than the 7500 balance is refused, and the next assertion shows
            // nothing was taken.
            Assert.False(wallet.Debit(7501, CrystalTransactionType.MarketplaceBuy, "Castle"));
            Assert.Equal(7500, wallet.Balance);
            Assert.True(wallet.Debit(950, CrystalTransactionType.MarketplaceBuy, "Crystal Carnival Park"));

            // A fresh wallet reads the saved file, so 7500 − 950 = 6550 proves the debit was
            // written; its amount is stored negative.
            var reloaded = new CrystalWallet();
            reloaded.LoadForUser("Builder");
            Assert.Equal(6550, reloaded.Balance);
            CrystalTransaction buy = reloaded.Transactions[0];
            Assert.Equal(-950, buy.amount);
            Assert.Equal(6550, buy.balanceAfter);

            // The receipt is written to the Receipts data folder and named after the transaction
            // number.
            string receipt = reloaded.ResendReceipt(buy, "builder@example.com");
            Assert.Equal(DataPath("TorreTor", "Receipts", buy.transactionNumber + ".txt"), receipt);
            string text = File.ReadAllText(receipt);
            Assert.Contains("Item: Crystal Carnival Park", text);
            Assert.Contains("Change: -950 Crystals", text);
            Assert.Contains("Recipient: builder@example.com", text);

            var again = new CrystalWallet();
            again.LoadForUser("Builder");
            Assert.Equal(1, again.Transactions[0].receiptResendCount);

            // A wallet file that can't be read is not overwritten by the next transaction.
            string path = DataPath("TorreTor", "Wallets", "Builder.json"), broken = Truncate(path);
            // Truncate damages the file and returns its text, which must still be there unchanged
            // after the credit.
            again.LoadForUser("Builder");
            again.Credit(100, CrystalTransactionType.Purchase, "Crystals");
            Assert.Equal(broken, File.ReadAllText(path));
        }
    }
}
