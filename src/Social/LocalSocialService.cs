/*
 * Holds community chat, friends, a player directory, direct-message threads, admin messages, forum
 * topics and marketplace listings in memory. Fields start with sample data. The constructor then
 * overlays whatever a single social.json holds; that file's path does not depend on any user.
 * Every method that changes state calls Save, which rewrites the whole file. Load and save
 * failures are swallowed silently. Listings are rebuilt from code on each construction and are
 * never saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TorreTor.Social
{
    public sealed class LocalSocialService
    {
        static string StorePath => Path.Combine(Application.persistentDataPath, "TorreTor", "social.json");
        /// <summary>
        /// Starts with one system welcome message. It is replaced wholesale when the saved
        /// community list has entries.
        /// </summary>
        public readonly List<ChatMessage> CommunityMessages = new List<ChatMessage> { new ChatMessage{sender="CommunityBot", text="Welcome to the TorreTor community plaza!", system=true} };
        /// <summary>
        /// Sample friends and the sample player directory (the Find Friends tab's "SAMPLE PLAYER
        /// DIRECTORY"), replaced like the other seeds when the saved file holds some.
        /// </summary>
        public readonly List<FriendProfile> Friends = new List<FriendProfile> {
            new FriendProfile{id="pixelmason",displayName="PixelMason",status="Building a future street",online=true},
            new FriendProfile{id="terrasprout",displayName="TerraSprout",status="Last seen yesterday"}
        };
        /// <summary>
        /// Search reads this list.
        /// </summary>
        public readonly List<FriendProfile> Directory = new List<FriendProfile> {
            new FriendProfile{id="novabuilder",displayName="NovaBuilder",status="Cozy cottages and castles",online=true},
            new FriendProfile{id="skyarchitect",displayName="SkyArchitect",status="Crystal Castle creator"},
            new FriendProfile{id="cozyfox",displayName="CozyFox",status="Tiny cafe builder",online=true},
            new FriendProfile{id="robomayor",displayName="RoboMayor",status="Obstacle games all day"}
        };
        /// <summary>
        /// Keyed by FriendProfile.id. GetDirectMessages creates a thread the first time it is read.
        /// </summary>
        public readonly Dictionary<string,List<ChatMessage>> DirectMessages = new Dictionary<string,List<ChatMessage>>();
        /// <summary>
        /// No seed: saved admin messages are appended on load.
        /// </summary>
        public readonly List<AdminDirectMessage> AdminMessages=new List<AdminDirectMessage>();
        /// <summary>
        /// The seeded pinned topic has no id, and its posts list is built when it is first opened.
        /// </summary>
        public readonly List<ForumTopic> ForumTopics = new List<ForumTopic> {
            new ForumTopic{board="Announcements",title="Welcome to the Community Workshop",author="Kingdom Guide",preview="Read the community rules and learn where to share your work.",replies=0,views=1,lastActivity="Today",pinned=true}
        };
        /// <summary>
        /// Filled only by the constructor and left out of Save, so the same nine listings appear in
        /// every session.
        /// </summary>
        public readonly List<MarketListing> Listings = new List<MarketListing>();

        public LocalSocialService()
        {
            Listings.Add(new MarketListing { title="Crystal Carnival Park", creator="Kingdom Studios", diamondPrice=950, shapeCount="Roller coaster • Ferris wheel • midway", category="Theme Packs", packId="amusement", description="A colorful amusement park starter with rides, booths, lights, and paths.", thumbnailResource="StoreThumbnails/crystal-carnival-park" });
            Listings.Add(new MarketListing { title="Moonlight Halloween", creator="Kingdom Studios", diamondPrice=650, shapeCount="Haunted house • pumpkins • ghosts", category="Theme Packs", packId="halloween", description="Build a playful spooky town with glowing pumpkins and friendly ghosts.", thumbnailResource="StoreThumbnails/moonlight-halloween" });
            Listings.Add(new MarketListing { title="Sparkle Christmas Village", creator="Kingdom Studios", diamondPrice=750, shapeCount="Tree • gifts • snow friends", category="Theme Packs", packId="christmas", description="A snowy holiday plaza filled with presents, candy colors, and lights.", thumbnailResource="StoreThumbnails/sparkle-christmas-village" });
            Listings.Add(new MarketListing { title="Cozy Crystal Cottage", creator="NovaBuilder", diamondPrice=75, shapeCount="28 pieces", thumbnailResource="StoreThumbnails/cozy-crystal-cottage" });
            Listings.Add(new MarketListing { title="Future Street Kit", creator="PixelMason", diamondPrice=120, shapeCount="46 pieces", thumbnailResource="StoreThumbnails/future-street-kit" });
            Listings.Add(new MarketListing { title="Cartoon Forest Pack", creator="TerraSprout", diamondPrice=60, shapeCount="34 pieces", thumbnailResource="StoreThumbnails/cartoon-forest-pack" });
            Listings.Add(new MarketListing { title="Crystal Castle", creator="SkyArchitect", diamondPrice=180, shapeCount="82 pieces", thumbnailResource="StoreThumbnails/crystal-castle" });
            Listings.Add(new MarketListing { title="Tiny Cafe & Props", creator="CozyFox", diamondPrice=45, shapeCount="19 pieces", thumbnailResource="StoreThumbnails/tiny-cafe-props" });
            Listings.Add(new MarketListing { title="Obstacle Game Starter", creator="RoboMayor", diamondPrice=95, shapeCount="37 pieces", thumbnailResource="StoreThumbnails/obstacle-game-starter" });
            // Each seeded list is replaced only when the file's list has entries, so an empty
            // saved list keeps the samples. Direct threads are rebuilt from scratch. A thread with
            // null messages gets an empty list, and a repeated id keeps the last thread. A null
            // parse returns early, after the listings were already added.
            try { if(File.Exists(StorePath)){ var data=JsonUtility.FromJson<SocialStoreData>(File.ReadAllText(StorePath)); if(data==null)return; if(data.friends?.Count>0){Friends.Clear();Friends.AddRange(data.friends);} if(data.directory?.Count>0){Directory.Clear();Directory.AddRange(data.directory);} if(data.community?.Count>0){CommunityMessages.Clear();CommunityMessages.AddRange(data.community);} if(data.forums?.Count>0){ForumTopics.Clear();ForumTopics.AddRange(data.forums);} if(data.adminMessages!=null)AdminMessages.AddRange(data.adminMessages); DirectMessages.Clear(); if(data.direct!=null)foreach(var t in data.direct)DirectMessages[t.id]=t.messages??new List<ChatMessage>(); } } catch { }
        }
        /// <summary>
        /// The field named Directory hides the System.IO class, hence the full name. Lists are
        /// copied, but direct threads share their message lists with the dictionary.
        /// </summary>
        void Save(){try{System.IO.Directory.CreateDirectory(Path.GetDirectoryName(StorePath));var data=new SocialStoreData{friends=new List<FriendProfile>(Friends),directory=new List<FriendProfile>(Directory),community=new List<ChatMessage>(CommunityMessages),forums=new List<ForumTopic>(ForumTopics),adminMessages=new List<AdminDirectMessage>(AdminMessages)};foreach(var kv in DirectMessages)data.direct.Add(new DirectThreadData{id=kv.Key,messages=kv.Value});File.WriteAllText(StorePath,JsonUtility.ToJson(data,true));}catch{}}
        /// <summary>
        /// A blank query returns a copy of the whole directory. Otherwise it does a trimmed,
        /// case-insensitive substring match on displayName, so "fox" finds CozyFox.
        /// </summary>
        public List<FriendProfile> Search(string query)
        {
            if(string.IsNullOrWhiteSpace(query))return new List<FriendProfile>(Directory);
            return Directory.FindAll(p=>p.displayName.IndexOf(query.Trim(),StringComparison.OrdinalIgnoreCase)>=0);
        }
        /// <summary>
        /// Sets the flag on the object passed in. It reaches the file only if that object is in
        /// Friends or Directory, the lists Save writes.
        /// </summary>
        public void RequestFriend(FriendProfile profile){if(profile!=null){profile.requestPending=true;Save();}}
        /// <summary>
        /// Returns the live thread list, not a copy. A new thread opens with a greeting from the
        /// friend. It is not saved until a later change calls Save.
        /// </summary>
        public List<ChatMessage> GetDirectMessages(FriendProfile profile)
        {
            if(profile==null)return new List<ChatMessage>();
            if(!DirectMessages.TryGetValue(profile.id,out var messages)){messages=new List<ChatMessage>{new ChatMessage{sender=profile.displayName,text="Hi! Want to build something together?"}};DirectMessages[profile.id]=messages;}
            return messages;
        }
        public void SendDirect(FriendProfile profile,string text){if(profile!=null&&!string.IsNullOrWhiteSpace(text)){GetDirectMessages(profile).Add(new ChatMessage{sender="You",text=text.Trim()});Save();}}
        /// <summary>
        /// Returns false and stores nothing when the recipient or text is blank. A blank sender
        /// becomes "Kingdom Admin".
        /// </summary>
        public bool SendAdminMessage(string recipient,string sender,string text)
        {
            if(string.IsNullOrWhiteSpace(recipient)||string.IsNullOrWhiteSpace(text))return false;
            AdminMessages.Add(new AdminDirectMessage{id=Guid.NewGuid().ToString("N"),recipient=recipient.Trim(),sender=string.IsNullOrWhiteSpace(sender)?"Kingdom Admin":sender.Trim(),text=text.Trim(),createdAt=DateTime.UtcNow.ToString("O")});Save();return true;
        }
        /// <summary>
        /// Matches case-insensitively but does not trim the query, while stored recipients are
        /// trimmed. The returned list holds the stored objects, so changes made through it persist.
        /// </summary>
        public List<AdminDirectMessage> GetAdminMessages(string recipient)=>string.IsNullOrWhiteSpace(recipient)?new List<AdminDirectMessage>():AdminMessages.FindAll(message=>string.Equals(message.recipient,recipient,StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Saves only when at least one matching message was unread.
        /// </summary>
        public void MarkAdminMessagesRead(string recipient){bool changed=false;foreach(var message in GetAdminMessages(recipient))if(!message.read){message.read=true;changed=true;}if(changed)Save();}
        public void SendCommunity(string text){if(!string.IsNullOrWhiteSpace(text)){CommunityMessages.Add(new ChatMessage{sender="You",text=text.Trim()});Save();}}
        /// <summary>
        /// New topics go to the front. A topic without posts gets an opening post built from its
        /// preview.
        /// </summary>
        public void AddForumTopic(ForumTopic topic){if(topic==null)return;if(string.IsNullOrEmpty(topic.id))topic.id=Guid.NewGuid().ToString("N");topic.posts??=new List<ForumPost>();if(topic.posts.Count==0)topic.posts.Add(new ForumPost{author=topic.author,text=topic.preview,createdAt="Now"});ForumTopics.Insert(0,topic);Save();}
        /// <summary>
        /// Each call adds a view and saves, even on repeat opens. A topic with no posts gets one
        /// built from its preview, dated with lastActivity.
        /// </summary>
        public void OpenForumTopic(ForumTopic topic){if(topic==null)return;topic.posts??=new List<ForumPost>();if(topic.posts.Count==0&&!string.IsNullOrWhiteSpace(topic.preview))topic.posts.Add(new ForumPost{author=topic.author,text=topic.preview,createdAt=topic.lastActivity});topic.views++;Save();}
        /// <summary>
        /// replies leaves out the opening post. An opening post plus two answers gives 3 posts and
        /// replies 2.
        /// </summary>
        public void ReplyToForumTopic(ForumTopic topic,string author,string text){if(topic==null||string.IsNullOrWhiteSpace(text))return;topic.posts??=new List<ForumPost>();topic.posts.Add(new ForumPost{author=string.IsNullOrWhiteSpace(author)?"Builder":author,text=text.Trim(),createdAt="Now"});topic.replies=topic.posts.Count-1;topic.lastActivity="Now";Save();}
    }

    /// <summary>
    /// system marks bot lines such as the seeded welcome.
    /// </summary>
    [Serializable] public sealed class ChatMessage { public string sender, text; public bool system; }
    /// <summary>
    /// id keys the direct-message threads, so a stored profile needs one.
    /// </summary>
    [Serializable] public sealed class FriendProfile { public string id, displayName, status; public bool online, requestPending; }
    /// <summary>
    /// posts stays null until first opened (e.g. the seeded topic); the service fills it with ??=.
    /// </summary>
    [Serializable] public sealed class ForumTopic { public string id, board, title, author, preview, lastActivity; public int replies, views; public bool pinned; public List<ForumPost> posts; }
    /// <summary>
    /// createdAt is free text, such as "Now" or a topic's lastActivity.
    /// </summary>
    [Serializable] public sealed class ForumPost { public string author, text, createdAt; }
    /// <summary>
    /// packId names the theme pack placed on purchase; blank for plain listings.
    /// </summary>
    [Serializable] public sealed class MarketListing { public string title, creator; public int diamondPrice; public string shapeCount, category, packId, description, thumbnailResource; }
    /// <summary>
    /// read is set by MarkAdminMessagesRead. recipient is stored trimmed.
    /// </summary>
    [Serializable] public sealed class AdminDirectMessage { public string id, recipient, sender, text, createdAt; public bool read; }
    /// <summary>
    /// One direct-message thread as stored: JsonUtility cannot write the in-memory dictionary.
    /// </summary>
    [Serializable] public sealed class DirectThreadData { public string id; public List<ChatMessage> messages; }
    /// <summary>
    /// direct starts empty because Save() adds the threads right after building the rest.
    /// </summary>
    [Serializable] public sealed class SocialStoreData { public List<FriendProfile> friends, directory; public List<ChatMessage> community; public List<ForumTopic> forums; public List<AdminDirectMessage> adminMessages; public List<DirectThreadData> direct = new List<DirectThreadData>(); }
}
