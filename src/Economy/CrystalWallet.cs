/*
 * Keeps a per-user Crystal balance and a newest-first transaction log, stored as one JSON file per
 * user under the app's persistent data folder. LoadForUser must run first. It picks the user,
 * resets state and loads or seeds the file. Until it has run, Save writes nothing. Credit and
 * Debit change Balance and then call Record, which logs the change and rewrites the whole wallet
 * file. ResendReceipt writes a text receipt for a logged transaction and saves its updated resend
 * fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TorreTor.Economy
{
    public enum CrystalTransactionType { Purchase, MarketplaceSale, MarketplaceBuy, CashOutRequest }

    [Serializable]
    public sealed class CrystalTransaction
    {
        public string id;
        public string transactionNumber,receiptSentAt;
        /// <summary>
        /// Both stay at 0 and null until ResendReceipt first runs.
        /// </summary>
        public int receiptResendCount;
        public CrystalTransactionType type;
        /// <summary>
        /// amount is signed: Debit stores it negative, so a 200 debit shows as -200. balanceAfter
        /// is Balance once the change is applied.
        /// </summary>
        public int amount, balanceAfter;
        public string itemName, note, createdAt;
    }

    [Serializable]
    internal sealed class CrystalWalletStore
    {
        public int balance=7500;
        public List<CrystalTransaction> transactions=new List<CrystalTransaction>();
    }

    public sealed class CrystalWallet
    {
        string activeUser;
        /// <summary>
        /// Set when the user's wallet file exists but could not be read; Save then leaves it as it is.
        /// </summary>
        bool storeUnreadable;
        /// <summary>
        /// Valid only after LoadForUser sets activeUser.
        /// </summary>
        string StorePath => Path.Combine(Application.persistentDataPath, "TorreTor", "Wallets", SafeFileName(activeUser) + ".json");
        public int Balance { get; private set; } = 7500;
        public readonly List<CrystalTransaction> Transactions = new List<CrystalTransaction>();

        /// <summary>
        /// Blank names map to "guest". Resets balance and history before loading so nothing leaks
        /// between users. A stored wallet that cannot be read is not overwritten by this session.
        /// </summary>
        public void LoadForUser(string username)
        {
            activeUser = string.IsNullOrWhiteSpace(username) ? "guest" : username.Trim();
            storeUnreadable = false;
            Balance = 7500;
            Transactions.Clear();
            try
            {
                // With no file, the welcome entry logs 7500 without adding it, because Balance was
                // already reset to that value. A null parse result also leaves 7500 but logs
                // nothing.
                if (File.Exists(StorePath))
                {
                    var store = JsonUtility.FromJson<CrystalWalletStore>(File.ReadAllText(StorePath));
                    if (store != null)
                    {
                        Balance = store.balance;
                        Transactions.AddRange(store.transactions ?? new List<CrystalTransaction>());
                    }
                }
                else Record(CrystalTransactionType.Purchase, 7500, "Welcome balance", "Starter Crystals");
            }
            catch (Exception ex) { storeUnreadable = true; Debug.LogWarning("Wallet load failed: " + ex.Message); }
        }
        /// <summary>
        /// Zero or negative amounts are ignored and nothing is logged. Debit also refuses
        /// overdrafts: with Balance 100, Debit(150) returns false and changes nothing.
        /// </summary>
        public void Credit(int amount, CrystalTransactionType type, string note) { if (amount <= 0) return; Balance += amount; Record(type, amount, note, note); }
        public bool Debit(int amount, CrystalTransactionType type, string note) { if (amount <= 0 || Balance < amount) return false; Balance -= amount; Record(type, -amount, note, note); return true; }
        void Record(CrystalTransactionType type, int amount, string note, string itemName)
        {
            var when=DateTime.UtcNow;
            // Record relies on Balance already being updated, so balanceAfter matches. The number
            // is "CK-", the UTC date as yyyyMMdd, "-", then 8 upper-case hex digits from a second
            // GUID.
            Transactions.Insert(0,new CrystalTransaction{id=Guid.NewGuid().ToString("N"),transactionNumber="CK-"+when.ToString("yyyyMMdd")+"-"+Guid.NewGuid().ToString("N").Substring(0,8).ToUpperInvariant(),type=type,amount=amount,balanceAfter=Balance,itemName=itemName,note=note,createdAt=when.ToString("O")});
            Save();
        }
        /// <summary>
        /// Returns the receipt path, or null for a null transaction. Each resend overwrites the
        /// same file. The new count and time are persisted only if the transaction is one held in
        /// Transactions.
        /// </summary>
        public string ResendReceipt(CrystalTransaction transaction,string recipient)
        {
            if(transaction==null)return null;
            transaction.receiptResendCount++;transaction.receiptSentAt=DateTime.UtcNow.ToString("O");
            var dir=Path.Combine(Application.persistentDataPath,"TorreTor","Receipts");Directory.CreateDirectory(dir);
            var path=Path.Combine(dir,transaction.transactionNumber+".txt");
            // A negative amount already carries its minus sign, so only non-negative amounts get a
            // "+" added.
            File.WriteAllText(path,"TORRETOR WORLD RECEIPT\nTransaction: "+transaction.transactionNumber+"\nAccount: "+activeUser+"\nRecipient: "+(string.IsNullOrWhiteSpace(recipient)?"No email on account":recipient)+"\nDate: "+transaction.createdAt+"\nItem: "+transaction.itemName+"\nChange: "+(transaction.amount>=0?"+":"")+transaction.amount+" Crystals\nBalance after: "+transaction.balanceAfter+" Crystals\n\nPrototype receipt only — no real payment was processed.\n");
            Save();return path;
        }
        void Save()
        {
            // Nothing is saved before LoadForUser sets a user, nor over a wallet it could not read.
            if (string.IsNullOrEmpty(activeUser) || storeUnreadable) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
                // Copies the list, then rewrites the file in full, pretty-printed.
                var store = new CrystalWalletStore { balance = Balance, transactions = new List<CrystalTransaction>(Transactions) };
                File.WriteAllText(StorePath, JsonUtility.ToJson(store, true));
            }
            catch (Exception ex) { Debug.LogWarning("Wallet save failed: " + ex.Message); }
        }
        static string SafeFileName(string value)
        {
            foreach (var c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_');
            return value;
        }
    }
}
